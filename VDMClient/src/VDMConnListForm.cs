/*
 * Shows the connection list for a logged-in session and launches remote desktop sessions from it.
 * On load, one "Not Connected" row is filled in for each entry of VCF.ConnList, and the status
 * timer is started. Connecting builds an XML request for the chosen row and posts it to the broker
 * on a worker thread while doPbar mirrors XCL's progress into a progress form. The reply is turned
 * into an .rdp file plus a filler config, and the remote desktop and filler processes are started.
 * A 2-second timer then polls those processes to update row status and apply the logoff mode.
 * Closing the form kills sessions, frees state and hands control back to VCF.
 */
using System;
using System.IO;
using System.Xml;
using System.Net;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Collections;

namespace VDMClient
{
	/// <summary>
	/// Summary description for VDMConnListForm.
	/// </summary>
	public class VDMConnListForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonConnect;
		private System.Windows.Forms.Button buttonLogout;
		private System.Windows.Forms.ListView listViewConnections;
		private System.Windows.Forms.ColumnHeader ColumnConnectionsName;
		private System.Windows.Forms.ColumnHeader ColumnStatus;
		private System.Windows.Forms.Timer timerConnectionStatus;
		private System.Windows.Forms.TextBox textBoxDebug;

		/// <summary>
		/// Owning form; supplies ConnList, the default and active login settings, the XML helper
		/// functions and the screens shown after logout.
		/// </summary>
		private VDMclientForm VCF;
		/// <summary>
		/// Taken from VCF in the constructor, so clearing its cookie during cleanup also affects
		/// VCF's copy.
		/// </summary>
		private XMLclient XCL;
		private ProgressForm PF;
		/// <summary>
		/// Shared stop flag between the broker worker, doPbar and close_CleanUp; a doPbar loop runs
		/// only while it is true.
		/// </summary>
		private bool pbar_th_running;
		private System.Windows.Forms.ColumnHeader columnScreen;
		private System.Windows.Forms.Button buttonOption;
		/// <summary>
		/// Holds a ConnectionDetails for each launched session; its index field is the list view
		/// row that DoCheckStatus updates.
		/// </summary>
		private ArrayList ActiveConnections;
		/// <summary>
		/// Re-entry guard for DoCheckStatus, so a tick arriving while a status pass is running
		/// returns early.
		/// </summary>
		private bool checkingStatus;
		/// <summary>
		/// At most one filler process is kept; a new launch kills the previous one first.
		/// </summary>
		private System.Diagnostics.Process rdpfiller;
		private CurtainForm Cover;

		/// <summary>
		/// Disposes designer components when disposing; the process, timer and form fields are
		/// released in close_CleanUp instead.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The Ctrl+Shift+Q key handler is attached to the form, the list and the Connect button so
		/// it works whichever has focus. The Screen column has width 0, the status timer ticks
		/// every 2000 ms, and the debug box and Options button are hidden.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonConnect = new System.Windows.Forms.Button();
			this.buttonLogout = new System.Windows.Forms.Button();
			this.listViewConnections = new System.Windows.Forms.ListView();
			this.ColumnConnectionsName = new System.Windows.Forms.ColumnHeader();
			this.ColumnStatus = new System.Windows.Forms.ColumnHeader();
			this.columnScreen = new System.Windows.Forms.ColumnHeader();
			this.timerConnectionStatus = new System.Windows.Forms.Timer();
			this.textBoxDebug = new System.Windows.Forms.TextBox();
			this.buttonOption = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// buttonConnect
			// 
			this.buttonConnect.Location = new System.Drawing.Point(332, 283);
			this.buttonConnect.Name = "buttonConnect";
			this.buttonConnect.Size = new System.Drawing.Size(72, 28);
			this.buttonConnect.TabIndex = 0;
			this.buttonConnect.Text = "Connect";
			this.buttonConnect.Click += new System.EventHandler(this.buttonConnect_Click);
			this.buttonConnect.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listViewConnections_KeyDown);
			// 
			// buttonLogout
			// 
			this.buttonLogout.Location = new System.Drawing.Point(3, 283);
			this.buttonLogout.Name = "buttonLogout";
			this.buttonLogout.Size = new System.Drawing.Size(72, 28);
			this.buttonLogout.TabIndex = 2;
			this.buttonLogout.Text = "Logout";
			this.buttonLogout.Click += new System.EventHandler(this.buttonLogout_Click);
			// 
			// listViewConnections
			// 
			this.listViewConnections.Columns.Add(this.ColumnConnectionsName);
			this.listViewConnections.Columns.Add(this.ColumnStatus);
			this.listViewConnections.Columns.Add(this.columnScreen);
			this.listViewConnections.FullRowSelect = true;
			this.listViewConnections.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
			this.listViewConnections.Location = new System.Drawing.Point(3, 3);
			this.listViewConnections.Name = "listViewConnections";
			this.listViewConnections.Size = new System.Drawing.Size(401, 274);
			this.listViewConnections.TabIndex = 1;
			this.listViewConnections.View = System.Windows.Forms.View.Details;
			this.listViewConnections.ItemActivate += new System.EventHandler(this.listViewConnections_ItemActivate);
			this.listViewConnections.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listViewConnections_KeyDown);
			// 
			// ColumnConnectionsName
			// 
			this.ColumnConnectionsName.Text = "Connection Name";
			this.ColumnConnectionsName.Width = 282;
			// 
			// ColumnStatus
			// 
			this.ColumnStatus.Text = "Status";
			this.ColumnStatus.Width = 111;
			// 
			// columnScreen
			// 
			this.columnScreen.Text = "Screen";
			this.columnScreen.Width = 0;
			// 
			// timerConnectionStatus
			// 
			this.timerConnectionStatus.Interval = 2000;
			this.timerConnectionStatus.Tick += new System.EventHandler(this.timerConnectionStatus_Tick);
			// 
			// textBoxDebug
			// 
			this.textBoxDebug.Location = new System.Drawing.Point(81, 288);
			this.textBoxDebug.Name = "textBoxDebug";
			this.textBoxDebug.Size = new System.Drawing.Size(166, 23);
			this.textBoxDebug.TabIndex = 3;
			this.textBoxDebug.Visible = false;
			// 
			// buttonOption
			// 
			this.buttonOption.Location = new System.Drawing.Point(254, 283);
			this.buttonOption.Name = "buttonOption";
			this.buttonOption.Size = new System.Drawing.Size(72, 28);
			this.buttonOption.TabIndex = 4;
			this.buttonOption.Text = "Options";
			this.buttonOption.Visible = false;
			this.buttonOption.Click += new System.EventHandler(this.buttonOption_Click);
			// 
			// VDMConnListForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(407, 314);
			this.Controls.Add(this.buttonOption);
			this.Controls.Add(this.textBoxDebug);
			this.Controls.Add(this.listViewConnections);
			this.Controls.Add(this.buttonLogout);
			this.Controls.Add(this.buttonConnect);
			this.Name = "VDMConnListForm";
			this.Text = "Available Connections";
			this.Load += new System.EventHandler(this.VDMConnListForm_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.VDMConnListForm_Closing);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.listViewConnections_KeyDown);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// The timer is not started here; VDMConnListForm_Load enables it. PF and Cover are created
		/// once and live until close_CleanUp.
		/// </summary>
		public VDMConnListForm(VDMclientForm i_VCF)
		{
			InitializeComponent();
			this.VCF = i_VCF;
			PF = new ProgressForm();
			XCL = i_VCF.XCL;
			this.pbar_th_running = false;
            this.ActiveConnections = new System.Collections.ArrayList();
			checkingStatus = false;
			rdpfiller = null;
			Cover = new CurtainForm();
		}

		/// <summary>
		/// The list is filled before the auto-login check, because that check needs the row count.
		/// </summary>
		private void VDMConnListForm_Load(object sender, System.EventArgs e)
		{
			try
			{
				Screen scr				= Screen.PrimaryScreen;
				Rectangle workingArea	= scr.WorkingArea;
				// Centers the form in the primary working area; for example, an 800x600 area and a
				// 400x300 form give a location of (200,150).
				Point newLoc			= new Point((workingArea.Width-this.Width)/2,(workingArea.Height-this.Height)/2);
				this.Location			= newLoc;

				// list all connections
				timerConnectionStatus.Enabled = true;
			}
			catch (Exception)
			{
				// catch exception
			}

			// Row order matches VCF.ConnList order, which doConnect relies on when it maps a
			// selected index back to a ConnectionInfo.
			foreach (ConnectionInfo connInfo in VCF.ConnList)
			{
				ListViewItem item = new ListViewItem(connInfo.connName);
				item.SubItems.Add("Not Connected");
				listViewConnections.Items.Add(item);
			}


			// If Auto login, select and connection
			if ( (VCF.LI_Default.AutoLogin == true) && (listViewConnections.Items.Count == 1)) 
			{
				// Auto-connect happens only when AutoLogin is set and there is exactly one
				// connection; with two or more rows, the user chooses.
				this.listViewConnections.Items[0].Selected = true;
				// Connect to the selected connection
				this.doConnect();
			}
		}

		[DllImport("iphlpapi", CharSet = CharSet.Auto, SetLastError = true)]
		static extern int GetAdaptersInfo(IntPtr pAdapterInfo, ref Int32 pOutBufLen); 

		/// <summary>
		/// Returns the hardware address of the first adapter record as two-digit uppercase hex
		/// bytes joined by hyphens; it returns an empty string if the query fails or throws.
		/// </summary>
		private string getMACAddress()
		{
			string AdapterHW = "";

			try {
				PIP_ADAPTER_INFO AdapterInfo = new PIP_ADAPTER_INFO();
				Int32 InfoSize=0;
				//搜集系統的卡片資訊放到 IntPtr, 並得到 IntPtr 空間大小
				int stru=GetAdaptersInfo(IntPtr.Zero, ref InfoSize);
				// The first GetAdaptersInfo call, with a null buffer, only reports the needed size
				// in InfoSize; the second call fills a buffer of that size.
				IntPtr BufferAdapterInfo = Marshal.AllocHGlobal(InfoSize);
				//再獲得一次系統的卡片資訊 (這次會把資訊放到 IntPtr內  繼續往後做)
				stru=GetAdaptersInfo(BufferAdapterInfo, ref InfoSize);
				if(stru == 0) { //如是System.Error.ERROR_SUCCESS=0，表示取得網卡資訊成功
                    // Only the first record in the buffer is read; the next pointer is not
                    // followed.
                    AdapterInfo=(PIP_ADAPTER_INFO)Marshal.PtrToStructure(BufferAdapterInfo, typeof(PIP_ADAPTER_INFO));
                    int i=0;
                    foreach(byte mac in AdapterInfo.Address) {
                        UInt64  uMAC = System.Convert.ToUInt64(mac);
                        AdapterHW += string.Format("{0:X2}",uMAC);
                        i++;
                        // The break comes before the hyphen, so with AddressLength 6 the result is
                        // six hex pairs with five hyphens and no trailing separator.
                        if (i>=AdapterInfo.AddressLength) break;
                        AdapterHW += "-";
                    }
				}

				//釋放 IntPtr的記憶體
				Marshal.FreeHGlobal ( BufferAdapterInfo);
			} 
			catch 
			{ //當掉了
			}

			return AdapterHW; //回傳卡片的 MAC位址
		}

		/// <summary>
		/// Runs on its own thread, polling XCL every 40 ms. It pushes changed values to the
		/// progress form through Invoke, because controls may only be touched on the UI thread. It
		/// stops when pbar_th_running goes false.
		/// </summary>
		void doPbar()
		{
			string lastmsg		= "";
			Int32 lastprogress	= 0;

			while (true == pbar_th_running)
			{
				if (lastmsg!=XCL.progress_msg) 
				{
					// Invoke blocks until the UI thread runs the delegate, so this thread stalls
					// while the UI thread is busy.
					this.Invoke(new ThreadStart(delegate 
					{
						this.PF.labelStatus.Text = XCL.progress_msg;
					}));
					lastmsg=XCL.progress_msg;
				}

				if (lastprogress!=XCL.progress) 
				{
					this.Invoke(new ThreadStart(delegate 
					{
						this.PF.progressBar.Value = XCL.progress;
					}));
					lastprogress = XCL.progress;
				}
				System.Threading.Thread.Sleep(40);
			}
		}

		/// <summary>
		/// Runs on the UI thread after the broker reply. On "ok" it collects the desktop-connection
		/// fields and launches the session; otherwise it reports the error code and message.
		/// </summary>
		private void process_VDMGetConnectionDetails(string Response)
		{
			string result = VCF.getXmlNodeValue("desktop-connection", "result", Response);

			if (result == "ok") 
			{
				// Uses the row selected when the request was sent, and stores it as index so later
				// status updates reach that row.
				Int32 i = this.listViewConnections.SelectedIndices[0];
				ConnectionDetails ConnDetail = new ConnectionDetails();
				ConnDetail.name = this.listViewConnections.Items[i].Text;
				ConnDetail.server   = VCF.getXmlNodeValue("desktop-connection", "address", Response);
				ConnDetail.port     = VCF.getXmlNodeValue("desktop-connection", "port", Response);
				ConnDetail.protocol = VCF.getXmlNodeValue("desktop-connection", "protocol", Response);
				ConnDetail.username = VCF.getXmlNodeValue("desktop-connection", "user-name", Response);
				ConnDetail.password = VCF.getXmlNodeValue("desktop-connection", "password", Response);
				ConnDetail.domain   = VCF.getXmlNodeValue("desktop-connection", "domain-name", Response);
				ConnDetail.enableUSB   = VCF.getXmlNodeValue("desktop-connection", "enable-usb", Response);
				ConnDetail.index	= i;
				this.writeRDPconnFileAndLaunch(ConnDetail);
			} 
			else 
			{
				string ErrCode = VCF.getXmlNodeValue("desktop-connection", "error-code", Response);
				string ErrMsg  = VCF.getXmlNodeValue("desktop-connection", "error-message", Response);

				// An authentication failure closes this form, which runs close_CleanUp and returns
				// to VCF's main screen.
				if ((ErrCode == "NOT_AUTHENTICATED") || (ErrMsg == "not authenticated"))
				{
					MessageBox.Show("ERROR: Not Authenticated.\r\n\r\nYour session has expired or you do not have the proper permission to launch this session.","Error Message");
					this.Close();
				}
				else
				{
					MessageBox.Show("ERROR: "+ErrCode+"\r\n\r\n"+ErrMsg, "Error Message");
				}
			}
		}

		/// <summary>
		/// Builds the get-desktop-connection request for one connection, then posts it on a
		/// background thread so the UI keeps painting. The reply is handed to
		/// process_VDMGetConnectionDetails on the UI thread.
		/// </summary>
		private void VDMGetConnectionDetails(ConnectionInfo selectedConn)
		{
			try 
			{
				//
				// Print the rest 
				//
				System.IO.StringWriter sw	= new System.IO.StringWriter();
				System.Xml.XmlTextWriter tw	= new System.Xml.XmlTextWriter(sw);

				tw.Formatting = System.Xml.Formatting.Indented;

				tw.WriteStartDocument();                                                    //print xml version and response
				tw.WriteStartElement("broker");                                             // <broker
				tw.WriteStartAttribute("version");                                          // version
				tw.WriteValue(VCF.LI_Default.broker_version);
				tw.WriteEndAttribute();
				tw.WriteStartElement("get-desktop-connection");                             // <get-desktop-connection>
				tw.WriteStartElement("desktop-id");                                         // <desktop-id>
				tw.WriteString(selectedConn.connID);                                        // ...desktopid...
				tw.WriteEndElement();                                                       // </desktop-id>

				// The protocol and environment-information blocks are sent only for these exact
				// broker version strings; any other version gets just the desktop-id.
				if ( 
					(VCF.LI_Default.broker_version == "3.1")
					|| (VCF.LI_Default.broker_version == "4.0") 
					|| (VCF.LI_Default.broker_version == "4.5") 
					|| (VCF.LI_Default.broker_version == "4.6") 
					)
				{
					// get IP address
					string IP_addr		= "Unknown";
					string localmachine = "Unknown";
					try {
						//Get local machine name
						localmachine	= Dns.GetHostName();
						// Sends the first address the DNS lookup returns; if the lookup throws,
						// both values stay "Unknown".
						IP_addr			= Dns.GetHostEntry(localmachine).AddressList[0].ToString();
					} 
					catch { //do nothing
					}

					//... <protocol>
					tw.WriteStartElement("protocol");

					tw.WriteStartElement("name");
					tw.WriteString("RDP");
					tw.WriteEndElement();

					tw.WriteEndElement();

					// send-environment-information
					tw.WriteStartElement("environment-information");

					//...... IP address
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "IP_Address");
					tw.WriteString(IP_addr);	// IP address of the device (could be string, eg DNS name of the unit)
					tw.WriteEndElement();

					//...... MAC address
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "MAC_Address");
					tw.WriteString(this.getMACAddress());		// hex string representation of the MAC address of the device
					tw.WriteEndElement();

					//...... Machine name of the client device
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "Machine_Name");
					tw.WriteString(localmachine);
					tw.WriteEndElement();

					//...... Machine domain of the client device
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "Machine_Domain");
					tw.WriteString("");		// On client side, we don't have a machine domain name, thus set to null
					tw.WriteEndElement();

					//...... User name of the person logged on the client device
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "LoggedOn_Username");
					tw.WriteString(VCF.LI_Active.username);
					tw.WriteEndElement();

					//...... User domain name of the person logged on the client device
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "LoggedOn_Domainname");
					tw.WriteString(VCF.LI_Active.domain);
					tw.WriteEndElement();

					//.... Type of client device
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "Type");
					tw.WriteString("IXVEVO Thin Client - Microsoft Windows CE");		// type of client device
					tw.WriteEndElement();

					//.... Time offset of the client to the GMT
					DateTime dt = DateTime.Now;
					// The offset is local time minus UTC, and only whole hours are written: +8 h
					// gives "08:00", and -5 h gives "-05:00".
					TimeSpan ts = dt.ToLocalTime()-dt.ToUniversalTime();
					tw.WriteStartElement("info");
					tw.WriteAttributeString("name", "TimeOffset_GMT");
					tw.WriteString(string.Format("{0:00}:00", ts.Hours));
					tw.WriteEndElement();

					tw.WriteEndElement();
				}

				tw.WriteEndElement();                                                       // </get-desktop-connection>
				tw.WriteEndElement();                                                       // </broker>
				tw.WriteEndDocument();                                                      // end of XML document
				tw.Close();

				string XMLrequest = sw.ToString();
				sw.Close();
				tw		= null;
				sw		= null;
                
				string response = "";
				// The broker URL is the active server followed by the default broker path, with no
				// separator added.
				string URL = this.VCF.LI_Active.server + this.VCF.LI_Default.brokersURL;

				this.Enabled = false;   // the selection stays until the answer is handled
				this.PF.Show();
				this.PF.labelSpMsg.Text = "Waiting for VM to be ready.";

				System.Threading.ThreadStart postToBrokerAction = delegate 
				{
					Thread progressBarThread = new Thread(new ThreadStart(doPbar));
					
					try
					{
						// Clearing the flag and waiting 80 ms lets a doPbar loop left from an
						// earlier request see false and exit before the new one starts.
						this.pbar_th_running = false;
						System.Threading.Thread.Sleep(80);
                        
						this.pbar_th_running = true;
						progressBarThread.Start();

						// The broker may wait for the VM to be ready, so the timeout is raised to
						// 300000 ms for this call and set back to 25000 ms afterwards.
						this.XCL.web_timeout	= 300000;	// extend web timeout to 300 secs
						response				= this.XCL.resolve(URL, this.VCF.LI_Default.proxyAddress, XMLrequest);
						this.XCL.web_timeout	= 25000;

						// Progress polling stops and is joined before the UI update below, so no
						// doPbar Invoke is still waiting when the form is re-enabled.
						this.pbar_th_running = false;
						System.Threading.Thread.Sleep(100);
						progressBarThread.Join();

						// The form is re-enabled and activated before the reply is processed, so
						// error dialogs and Close run on a usable form.
						this.Invoke(new ThreadStart(delegate 
						{
							this.PF.labelSpMsg.Text = "";
							this.PF.Hide();
							this.Enabled = true;
							this.Activate();
							process_VDMGetConnectionDetails(response);						
						}));
					} 
					catch(Exception exc) 
					{
						this.pbar_th_running = false;
						progressBarThread.Join();
						MessageBox.Show("Failed to retrieve connection details.\n\nError:" + exc.Message);

						this.Invoke(new ThreadStart(delegate 
						{
							this.PF.Hide();
							this.Enabled = true;
							this.Activate();
						}));
					}
				};
				
				// The thread is not kept; dropping the local references does not stop it.
				Thread postToBroker										= new Thread(postToBrokerAction);
				postToBroker.Start();
				postToBrokerAction	= null;
				postToBroker		= null;
			} 
			catch(Exception e) 
			{
				MessageBox.Show("Failed to retrieve connection details.\n\nError:" + e.Message);
			}
		}

		/// <summary>
		/// Does nothing when the list is empty, nothing is selected, or the selected row already
		/// reads "Connected"; that text is set by DoCheckStatus.
		/// </summary>
		private void doConnect()
		{
			if (this.listViewConnections.Items.Count == 0)
				return;

			if (this.listViewConnections.SelectedIndices.Count == 0) 
				return;

			Int32 i	= this.listViewConnections.SelectedIndices[0];
			if (this.listViewConnections.Items[i].SubItems[1].Text != "Connected") 
			{
				ConnectionInfo connInfo = (ConnectionInfo)VCF.ConnList[i];
				this.VDMGetConnectionDetails(connInfo);
			}
		}

		private void buttonConnect_Click(object sender, System.EventArgs e)
		{
			this.doConnect();
		}

		private void buttonLogout_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}

		/// <summary>
		/// Marshals itself onto the UI thread if needed, then tears down the session state.
		/// Whatever the outcome, the finally block removes the cover and shows VCF's main screen.
		/// </summary>
		private void close_CleanUp()
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new ThreadStart(close_CleanUp));
				return;
			}

			try 
			{
				this.pbar_th_running = false;
				// Pumps messages for about 500 ms so that a doPbar thread blocked in Invoke can
				// finish its update and then see the cleared flag.
				for (int i=0; i<500; i++){
					Application.DoEvents();
					System.Threading.Thread.Sleep(1);
				}

				// Clearing the cookie on the shared XCL drops the broker session before returning
				// to login.
				XCL.cookie = null;

				if (ActiveConnections.Count > 0) 
				{
					// Kills each launched session process that is still running; Close then
					// releases the Process object.
					foreach(ConnectionDetails connDetail in ActiveConnections)
					{
						if (!connDetail.connProc.HasExited)
							connDetail.connProc.Kill();
						connDetail.connProc.Close();
					}
				}
				ActiveConnections.Clear();
				ActiveConnections = null;

				timerConnectionStatus.Enabled = false;
				timerConnectionStatus.Dispose();
				this.listViewConnections.Items.Clear();

				// ConnList is cleared and nulled, so a later login must provide a new list before
				// another VDMConnListForm loads.
				VCF.ConnList.Clear();
				VCF.ConnList = null;
				PF.Close();
				PF.Dispose();
				PF = null;
			} 
			catch (Exception)
			{ 
				// do nothing, 
				// don't need to close connections or
				// release memory
			} 
			finally
			{
				// Runs even when cleanup throws, so VCF always becomes visible again.
				Cover.Close();
				Cover.Dispose();
				Cover = null;
				VCF.CleanLoginScreen();
				VCF.MainScreen();

				// do garbage collection
				GC.Collect();
				GC.WaitForPendingFinalizers();
				VCF.Show();
			}
		}


		/// <summary>
		/// Every close path, including the Logout button, an authentication failure and logoff mode
		/// 1, goes through close_CleanUp here.
		/// </summary>
		private void VDMConnListForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			this.close_CleanUp();
		}

		private void listViewConnections_ItemActivate(object sender, System.EventArgs e)
		{
			this.doConnect();
		}

        /// <summary>
        /// Passes the text to the native EncryptPW with a 1024-byte output buffer and hex-encodes
        /// the bytes it returns. Returns an uppercase hex string, or an empty string if allocation
        /// fails or the call throws.
        /// </summary>
        string HPEncrypt(string PlainText)
        {
            IntPtr CipherDataPtr    = IntPtr.Zero;
            // The starting size is the text's UTF-16 byte count plus a terminator; a 3-character
            // input gives 8. It is passed by ref, and its value after the call is the number of
            // bytes copied.
            int MaxBufSize          = (PlainText.Length + 1) * 2;
            string encryptedstr     = "";

            try
            {
                if ((CipherDataPtr = Marshal.AllocHGlobal(1024)) == IntPtr.Zero) {
                    return "";
                }

                EncryptPW(PlainText, CipherDataPtr, 1024, ref MaxBufSize); //pass in plain text, get encrypted text

                byte[] returnbytes = new byte[MaxBufSize];
                Marshal.Copy(CipherDataPtr, returnbytes, 0, MaxBufSize);
                // Each byte becomes two lowercase hex digits, and the whole string is uppercased
                // on return, so a byte of 10 ends up as "0A".
                foreach(byte b in returnbytes) {
                    int c = Convert.ToInt32(b);
                    encryptedstr += string.Format("{0:x2}", c);
                }

                Marshal.FreeHGlobal(CipherDataPtr);
            } catch (Exception) {
                // do nothing but free the buffer
                Marshal.FreeHGlobal(CipherDataPtr);
            }

            return encryptedstr.ToUpper();
        }

        /// <summary>
        /// Sequential layout read straight from GetAdaptersInfo's buffer. Only AddressLength and
        /// Address are used, but every earlier field and fixed array size sets their offsets, so
        /// the field order and sizes must stay as they are.
        /// </summary>
        [StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode )]
        internal struct PIP_ADAPTER_INFO
        {
            public IntPtr next;
            public int    ComboIndex;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=260)]
            public byte[] AdapterName;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=132)]
            public byte[] Description;
            public int AddressLength;
            [MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst=8)]
            public byte[] Address;
            public int Index;
            public int Type;
            public bool DhcpEnabled;
            public IntPtr CurrentIpAddress;
            public IntPtr IpAddressList;
            public IntPtr GatewayList;
            public IntPtr DhcpServer;
            public bool   HaveWins;
            public IntPtr PrimaryWinsServer;
            public IntPtr SecondaryWinsServer;
            public IntPtr LeaseObtained;
            public IntPtr LeaseExpires;
        };

        /// <summary>
        /// Takes the plain text as a wide string and writes into the caller's buffer of
        /// dwMaxPWoutSize bytes, with the output length exchanged through pdwPWoutSize.
        /// </summary>
        [DllImport("hpwblib.dll", CharSet=CharSet.Auto, SetLastError=true)]
        private static extern int EncryptPW([MarshalAs(UnmanagedType.LPWStr)] string pPWin, IntPtr pPWout, int dwMaxPWoutSize, ref int pdwPWoutSize);

		/// <summary>
		/// Writes the .rdp file in the format chosen by VCF.RDPVersion, rewrites the filler config,
		/// then launches the client and records it in ActiveConnections. A write or launch failure
		/// shows a message and returns before the filler stage.
		/// </summary>
		private void writeRDPconnFileAndLaunch(ConnectionDetails ActiveConn)
		{
            StreamWriter output = null;
            // The file lives at the filesystem root, one per list row; row 2 gives
            // "\rdpconn_2.rdp", and reconnecting the same row overwrites it.
            try 
            {
                // Create RDP connection file
                String fileName     = "\\rdpconn_" + ActiveConn.index + ".rdp";
                Screen scr          = System.Windows.Forms.Screen.PrimaryScreen;
                Rectangle rect      = scr.Bounds;
                output              = new StreamWriter(fileName, false, System.Text.Encoding.Unicode);

                if (VCF.RDPVersion == "5.5") 
                {
                    output.WriteLine("ConnBeingEdited:i:0");
                    output.WriteLine("DesktopHeight:i:" + rect.Height.ToString());
                    output.WriteLine("DesktopWidth:i:" + rect.Width.ToString());
                    // In the 5.5 format, ScreenMode 0 is full screen and 1 is windowed; any other
                    // value writes no StartFullScreen line.
                    if(VCF.LI_Default.ScreenMode == 0)
                        output.WriteLine("StartFullScreen:i:1");
                    else if(VCF.LI_Default.ScreenMode == 1)
                        output.WriteLine("StartFullScreen:i:0");
                    output.WriteLine("ServerName:s:" + ActiveConn.server);
                    output.WriteLine("MCSPort:i:" + ActiveConn.port);
                    output.WriteLine("Compress:i:1");
                    output.WriteLine("KeyboardHookMode:i:1");
                    output.WriteLine("EnablePrinterRedirection:i:1");
                    output.WriteLine("EnablePortRedirection:i:0");
                    output.WriteLine("EnableSCardRedirection:i:0");
                    output.WriteLine("EnableDriveRedirection:i:1");
                    if(VCF.hideRDPbar.ToLower() == "true")
                        output.WriteLine("BBarEnabled:i:0");
                    else
                    {
                        output.WriteLine("BBarEnabled:i:1");
                        output.WriteLine("BBarShowPinBtn:i:1");
                        output.WriteLine("BBarShowRestoreBtn:i:0");
                        output.WriteLine("BBarShowMinimizeBtn:i:1");
                        output.WriteLine("BBarPinned:i:0");
                    }
                    output.WriteLine("AutoReconnectEnabled:i:1");
                    output.WriteLine("MaxReconnectAttempts:i:20");
                    output.WriteLine("Disable Wallpaper:i:1");
                    output.WriteLine("Disable Full Window Drag:i:1");
                    output.WriteLine("Disable Menu Anims:i:1");
                    output.WriteLine("Disable Themes:i:0");
                    output.WriteLine("BitmapPersistenceEnabled:i:0");
                    output.WriteLine("AudioRedirectionMode:i:0");
                    output.WriteLine("UserName:s:" + ActiveConn.username);
                    output.WriteLine("Domain:s:" + ActiveConn.domain);
                    output.WriteLine("SavePassword:i:1");
                    // In this format the password goes into the .rdp file as EncryptPW hex, and
                    // the filler config written next holds only the window title and version.
                    output.WriteLine("Password15:b:" + HPEncrypt(ActiveConn.password));
                    output.WriteLine("DisableFileAccess:i:0");
                    output.Close();
                    output = null;
                    // Reusing output for the config file means the shared Close after the branches
                    // closes this second file.
                    output = new StreamWriter("\\hpboxfiller.ini", false, System.Text.Encoding.ASCII);
                    output.WriteLine("apptitle=Remote Desktop Connection Security Warning");
                    output.WriteLine("appversion=5.0");
                }
                else if (VCF.RDPVersion == "6.0")
                {
                    output.WriteLine("alternate shell:s:");
                    output.WriteLine("audiomode:i:0");
                    output.WriteLine("auto connect:i:0");
                    output.WriteLine("autoreconnection enabled:i:1");
                    // In the 6.0 format, screen mode id 2 is full screen and 1 is windowed;
                    // ScreenMode 2 adds spanning across monitors.
                    if(VCF.LI_Default.ScreenMode == 0)
                        output.WriteLine("screen mode id:i:2");
                    else if(VCF.LI_Default.ScreenMode == 1)
                        output.WriteLine("screen mode id:i:1");
                    else if(VCF.LI_Default.ScreenMode == 2)
                    {
                        output.WriteLine("screen mode id:i:2");
                        output.WriteLine("span monitors:i:1");
                    }
                    output.WriteLine("desktopwidth:i:" + rect.Width.ToString());
                    output.WriteLine("desktopheight:i:" + rect.Height.ToString());
                    output.WriteLine("session bpp:i:32");
                    output.WriteLine("winposstr:s:0,1,0,0," + rect.Width.ToString() + "," + rect.Height);
                    output.WriteLine("full address:s:" + ActiveConn.server);
                    output.WriteLine("server port:i:" + ActiveConn.port);
                    output.WriteLine("compression:i:1");
                    output.WriteLine("keyboardhook:i:2");
                    output.WriteLine("redirectprinters:i:1");
                    output.WriteLine("redirectcomports:i:0");
                    output.WriteLine("redirectsmartcards:i:1");
                    output.WriteLine("redirectclipboard:i:1");
                    output.WriteLine("redirectposdevices:i:0");
                    output.WriteLine("redirectdrives:i:1");
                    output.WriteLine("PinConnectionBar:i:0");
                    output.WriteLine("authentication level:i:0");
                    output.WriteLine("prompt for credentials:i:0");
                    output.WriteLine("negotiate security layer:i:1");
                    output.WriteLine("shell working directory:s:");
                    output.WriteLine("disable wallpaper:i:1");
                    output.WriteLine("disable full window drag:i:1");
                    if(VCF.hideRDPbar.ToLower() == "true")
                        output.WriteLine("DisplayConnectionBar:i:0");
                    else
                        output.WriteLine("DisplayConnectionBar:i:1");
                    output.WriteLine("allow desktop composition:i:0");
                    output.WriteLine("allow font smoothing:i:0");
                    output.WriteLine("disable menu anims:i:1");
                    output.WriteLine("disable themes:i:0");
                    output.WriteLine("bitmapcachepersistenable:i:0");
                    output.Close();
                    output = null;
                    output = new StreamWriter("\\hpboxfiller.ini", false, System.Text.Encoding.ASCII);
                    if (ActiveConn.domain != null && ActiveConn.domain.Length > 0)
                        output.WriteLine("username=" + ActiveConn.domain + "\\" + ActiveConn.username);
                    else
                        output.WriteLine("username=" + ActiveConn.username);
                    output.WriteLine("password=" + ActiveConn.password);
                    output.WriteLine("apptitle=Remote Desktop Connection");
                    output.WriteLine("appversion=6.0");
                }

                // If RDPVersion matches neither branch, this closes an empty .rdp file and the
                // filler config is left as it was.
                output.Close();
                output = null;

                // Launch connection
                System.Diagnostics.Process newProc = new System.Diagnostics.Process();
                newProc.StartInfo.FileName = "cetsc.exe";
                newProc.StartInfo.Arguments = fileName;
                newProc.Start();
                // Recorded only after Start succeeds, so every entry DoCheckStatus polls has a
                // process attached.
                ActiveConn.connProc = newProc;
                this.ActiveConnections.Add(ActiveConn);
            }
            catch(Exception e)
            {
                try {
                    if (output != null)
                        output.Close();
                } catch (Exception) {
                }
                MessageBox.Show("ERROR: Cannot write connection file\r\n\r\n" + e.Message);
                return;
			}

            try
            {
                // The taskbar is hidden while the filler runs and shown again by DoCheckStatus
                // once the filler has exited.
                Cover.showWinTaskbar(false);
                System.Threading.Thread.Sleep(500);
                if(rdpfiller == null)
                {
                    rdpfiller = new System.Diagnostics.Process();
                }
                else
                {
                    // Only one filler runs at a time; one still running from an earlier launch is
                    // killed before the new one starts.
                    if(rdpfiller.HasExited == false)
                        rdpfiller.Kill();
                    rdpfiller.Close();
                    rdpfiller.Dispose();
                    rdpfiller = null;
                    rdpfiller = new System.Diagnostics.Process();
                }
                rdpfiller.StartInfo.FileName = "hpboxfiller.exe";
                rdpfiller.StartInfo.Arguments = "-F \\hpboxfiller.ini";
			    rdpfiller.Start();
            }
            catch(Exception)
            {
                // If the filler cannot start, its config file is removed.
                this.deleteFillerConfig();
                MessageBox.Show("Error: Auto login failed!");
            }
		}

		private void deleteFillerConfig()
		{
			try {
				File.Delete("\\hpboxfiller.ini");
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Timer-driven status pass, marshaled onto the UI thread. The filler check runs on every
		/// tick. The session loop is guarded by checkingStatus and marks each row "Connected" or
		/// "Not Connected", removing sessions whose process has exited.
		/// </summary>
		private void DoCheckStatus() {
			if (this.InvokeRequired)
			{
				this.Invoke(new ThreadStart(DoCheckStatus));
				return;
			}

			// A finished filler restores the taskbar and deletes its config file; this runs before
			// the re-entry guard, so it is not skipped when a pass is already in progress.
			if(this.rdpfiller != null && this.rdpfiller.HasExited == true)
			{
				this.Cover.showWinTaskbar(true);
				this.rdpfiller = null;
				this.deleteFillerConfig();
			}

			if (this.checkingStatus == true)
				return;

			this.checkingStatus = true;
			int iMax = this.ActiveConnections.Count;
			if (iMax > 0) {
				try {
					for (int i=0; i<iMax; i++) {
						ConnectionDetails CD = (ConnectionDetails)this.ActiveConnections[i];
						if (CD.connProc.HasExited == true) {
							this.listViewConnections.Items[CD.index].SubItems[1].Text = "Not Connected";
							// Removing an entry and decrementing both iMax and i re-checks the
							// same index. With three sessions where entry 1 has exited, the next
							// pass checks the former entry 2 at index 1, and the loop then ends at
							// iMax 2.
							this.ActiveConnections.RemoveAt(i);
							CD = null;
							iMax--;
							i--;   // the next session has moved to this index
							// The logoff modes act only when the last running session ends: mode 1
							// closes this list form, and mode 2 closes VCF; if either close
							// throws, the whole application exits.
							if ((VCF.LI_Default.LogoffMode == 1)  && (iMax == 0)){ //Single port mode, if no active connection left, logoff
								try {
									this.Close();

								} catch {
									Application.Exit();
								}
							} else if ((VCF.LI_Default.LogoffMode == 2)  && (iMax == 0)) { //Auto quit mode

								try {
									VCF.Close();
								} catch { //if failed to close, close the whole application
									Application.Exit();
								}
							}

						} else {
							// A running session gets its row set to "Connected" on every pass,
							// which also blocks doConnect for that row.
							this.listViewConnections.Items[CD.index].SubItems[1].Text = "Connected";
						}
					}
				} 
				catch (Exception) {
				}

				// garbage collection
				GC.Collect();
				GC.WaitForPendingFinalizers();
			}

			this.checkingStatus = false;
		}

		/// <summary>
		/// Fires every 2000 ms once VDMConnListForm_Load has enabled the timer; close_CleanUp
		/// disables and disposes it.
		/// </summary>
		private void timerConnectionStatus_Tick(object sender, System.EventArgs e)
		{
            DoCheckStatus();
		}

		/// <summary>
		/// Ctrl+Shift+Q closes VCF and falls back to Application.Exit if that throws.
		/// </summary>
		private void listViewConnections_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
		{
			if (e.Control == true && e.Shift == true && e.KeyCode == System.Windows.Forms.Keys.Q)
			{
				try {
					VCF.Close();
				} catch {
					Application.Exit();
				}
			}
		}

		/// <summary>
		/// The Options button is hidden, and this handler does nothing.
		/// </summary>
		private void buttonOption_Click(object sender, System.EventArgs e)
		{
		}
	}
}
