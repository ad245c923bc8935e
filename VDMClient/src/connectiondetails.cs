/*
 * Holds one connection's settings as strings, plus its launch order and a process handle; the
 * constructor sets every string to empty, index to zero and the process to null, so an unset field
 * reads as empty rather than null.
 */
using System.Diagnostics;
namespace VDMClient
{
	public class ConnectionDetails
	{
		public string name;

		// connection properties
		public string protocol;
		public string server;
		public string port;
		public string username;
		public string password;
		public string domain;
		public string enableUSB;
        public int index; // used to record the connection launching order
		public Process connProc;

        public ConnectionDetails()
		{
			name = "";
			// connection properties
			protocol = "";
			server = "";
			port = "";
			username = "";
			password = "";
			domain = "";
			enableUSB = "";
            index = 0;
			connProc = null;
		}

		~ConnectionDetails()
		{
			name = null;
			// connection properties
			protocol = null;
			server = null;
			port = null;
			username = null;
			password = null;
			domain = null;
			enableUSB = null;
			connProc = null;

		}
	}
}
