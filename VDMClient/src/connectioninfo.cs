/*
 * Holds a connection's ID, name, state, type and session ID as strings, each started empty by the
 * constructor and set to null by the finalizer.
 */
using System.Resources;
namespace VDMClient
{
	public class ConnectionInfo
	{
		public string connID;
		public string connName;
		
		public string connState;
		public string connType;
		public string connSessionID;
        public ConnectionInfo()
		{
			connID = "";
			connName = "";
			connSessionID = "";
			connState =  "";
			connType = "";
		}
		~ConnectionInfo()
		{
			connID = null;
			connName = null;
			connSessionID = null;
			connState =  null;
			connType = null;
		}
	}
}
