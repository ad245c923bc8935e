using System.Windows.Forms;
using System.Resources;

namespace VDMClient
{
	/// <summary>
	/// Login settings. Every string starts empty except broker_version and brokersURL, so none is
	/// null after construction.
	/// </summary>
	public class LoginInfo
	{
		public string broker_version; //version XML used for web servi
		public string proxyAddress;
		public string brokersURL; // brokers XML address. use the one supported by VDM brokers
		public string server;

		// security properties
		public string username; // RDP username argument "/u:"
		public string password; // RDP password argument "/p:"
		public string PIN;
		public string domain; // RDP domain argument "/d:"
		
		public bool AutoLogin;

		public int ScreenMode;
		public int LogoffMode;

        public LoginInfo()
		{
			// brokersURL is a relative path, "broker/xml", not a full address.
			broker_version = "4.6";
            proxyAddress = "";
			brokersURL = "broker/xml";
			server = "";

			username = "";
			password = "";
			PIN = "";
			domain = "";
			
			AutoLogin = false;

			ScreenMode = 0; // 0: full screen, 1: dual screen.
			LogoffMode = 0; // 0: disconnect from session, 1: sign out of session.
        }
		~LoginInfo()
		{
			broker_version = null;
			proxyAddress = null;
			brokersURL = null;
			server = null;

			username = null;
			password = null;
			PIN = null;
			domain = null;


        }

    }
}
