using System;
using System.Runtime.InteropServices;

namespace VDMClient

{
	/// <summary>
	/// Smart card reader class.
	/// </summary>
	public class SmartCard
	{
		/// <summary>
		/// Passed as dwScope to SCardEstablishContext.
		/// </summary>
		public enum Scope : int
		{
			User = 0,
			Terminal = 1,
			System = 2,
		}

		private int SCARD_LEAVE_CARD = 0;  // Don't do anything special on close

		// Share Modes

		private int SCARD_SHARE_SHARED = 2;    // This application will allow others to share the reader

		// Protocols

		private int SCARD_PROTOCOL_T0 = 0x1;
		private int SCARD_PROTOCOL_T1 = 0x2;
		
		// Connect the native winscard API methods
        [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private extern static int SCardEstablishContext(int dwScope, IntPtr pvReserved1, IntPtr pvReserved2, IntPtr phContext);

        [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private extern static int SCardReleaseContext(uint hContext);

        [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private extern static int SCardListReaders(uint hContext, IntPtr mszGroups, IntPtr mszReaders, out uint pcchReaders);

        [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private extern static int SCardConnect (uint hContext, IntPtr szReader,	int dwShareMode, int dwPreferredProtocols, IntPtr phCard, IntPtr pdwActiveProtocol);

        [DllImport("winscard.dll", CharSet = CharSet.Auto, SetLastError = true)]
		private extern static int SCardDisconnect (uint hCard, int dwDisposition);

		public	string	ReaderName;

		private	uint	u_hCard;

		private	uint	u_hContext;

		public SmartCard()
		{
			u_hCard = 0;
			ReaderName = "";
		}

		~SmartCard()
		{
			ReaderName = null;
		}

		/// <summary>
		/// Drops any earlier card handle, then opens a system-scope context and connects to the
		/// first listed reader. Returns true only if that connect succeeded. The context is kept with
		/// the card handle, which it owns, and released by Disconnect.
		/// </summary>
		public bool Connect()
		{
			Disconnect();

			bool result = false;
			int Status;
			uint hContext = 0;
			IntPtr pContext = Marshal.AllocHGlobal(Marshal.SizeOf(hContext));

			// Establish a context
			Status = SCardEstablishContext((int) Scope.System, IntPtr.Zero, IntPtr.Zero, pContext);
			if (Status == 0)
			{
				hContext = (uint) Marshal.ReadInt32(pContext);

				// Get the reader list
				uint ReaderLen = 0;
				IntPtr pReader = IntPtr.Zero;

				// First pass, ask API for buffer size
				Status = SCardListReaders(hContext, IntPtr.Zero, pReader, out ReaderLen);
				if (Status == 0)
				{
					// Length is now populated, so allocate buffer
					pReader = Marshal.AllocHGlobal( (int) ReaderLen * 2);

					// Get reader

					Status = SCardListReaders(hContext, IntPtr.Zero, pReader, out ReaderLen);

					if (Status == 0)
					{
						// The reader list holds null-separated names ended by a double null.
						// PtrToStringUni stops at the first null, so only the first reader is
						// used.
						ReaderName = Marshal.PtrToStringUni(pReader);

						// Try to connect to the reader
						IntPtr pCard = Marshal.AllocHGlobal(Marshal.SizeOf(u_hCard));
						int ActiveProtocol = SCARD_PROTOCOL_T0;
						IntPtr pProtocol = Marshal.AllocHGlobal(Marshal.SizeOf(ActiveProtocol));

						// Shared mode lets other applications use the reader too, and either T0 or
						// T1 is accepted. The negotiated protocol is not read back.
						Status = SCardConnect(hContext, pReader, SCARD_SHARE_SHARED, SCARD_PROTOCOL_T0 | SCARD_PROTOCOL_T1, pCard, pProtocol);
						if (Status == 0)
						{
							u_hCard = (uint) Marshal.ReadInt32(pCard);
							u_hContext = hContext;
							result = true;
						}
						Marshal.FreeHGlobal(pCard);
						Marshal.FreeHGlobal(pProtocol);
					}
					Marshal.FreeHGlobal(pReader);
				}
				// Cleanup
				if (!result)
					Status = SCardReleaseContext(hContext);
			}
			Marshal.FreeHGlobal(pContext);
			return result;
		}

		public void Disconnect()
		{
            try
            {
                // The return code is ignored and exceptions are swallowed, so this can run before
                // any successful Connect.
                SCardDisconnect(u_hCard, SCARD_LEAVE_CARD);
                if (u_hContext != 0)
                    SCardReleaseContext(u_hContext);
            }
            catch (Exception)
            {
               
            }
            u_hCard = 0;
            u_hContext = 0;

		}
	}
}
