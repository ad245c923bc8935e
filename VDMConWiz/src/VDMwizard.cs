/*
 * Implements a Windows Forms dialog that creates, edits, deletes or launches a named client
 * connection whose settings live in the registry under HKEY_LOCAL_MACHINE. The constructor reads a
 * flag and a connection name from the command line: "-e" loads the stored settings into the
 * controls, "-d" deletes the connection's key, and "-s" runs VDMclient.exe on that key and waits
 * for it to exit. On OK, writeConnectionRegistry writes every control's value back. It also stores
 * command lines that call this program again with the same three flags, so the constructor and the
 * writer share one argument format. Check-box handlers keep the server prefix, the proxy box and
 * the log-off choices in step with each other.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

#pragma warning disable 612

namespace VDMConWiz
{
	public class VDMwizard : System.Windows.Forms.Form
	{
        // String constants
        private const string CONN_REGISTRY_ROOT =
            "HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\WBT\\Clients\\Registration\\VDM\\Connections";

        /// <summary>
        /// Same location as CONN_REGISTRY_ROOT but relative to the hive, because doDelete works
        /// through Registry.LocalMachine, while the static Registry.GetValue/SetValue calls
        /// elsewhere need the hive name in the path.
        /// </summary>
        private const string CONNS_REG_PATH =
            @"SOFTWARE\Microsoft\WBT\Clients\Registration\VDM\Connections";

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button buttonCancel;
		private System.Windows.Forms.Button buttonOK;
		private System.Windows.Forms.TabControl tabControlSettings;
		private System.Windows.Forms.TabPage tabPageDefault;
		private System.Windows.Forms.TextBox textBoxDomain;
		private System.Windows.Forms.Label labelDomain;
		private System.Windows.Forms.TextBox textBoxPassword;
		private System.Windows.Forms.Label labelPassword;
		private System.Windows.Forms.TextBox textBoxUsername;
		private System.Windows.Forms.Label labelUser;
		private System.Windows.Forms.TextBox textBoxServer;
		private System.Windows.Forms.Label labelServer;
		private System.Windows.Forms.TabPage tabPageAdvanced;
		private System.Windows.Forms.Label labelbrokerURL;
		private System.Windows.Forms.TextBox textBoxBrokersURL;
		private System.Windows.Forms.TextBox textBoxProxy;
		private System.Windows.Forms.Label labelProxy;
		private System.Windows.Forms.Label labelBrokerVersion;
		private System.Windows.Forms.TextBox textBoxConnName;
		private System.Windows.Forms.Label labelConnName;
		private System.Windows.Forms.CheckBox checkBoxUseIEproxy;
		private System.Windows.Forms.ComboBox comboBoxBrokerVersion;
		private System.Windows.Forms.TabPage tabPageSession;
		private System.Windows.Forms.RadioButton radioButtonExit;
		private System.Windows.Forms.RadioButton radioButtonLogout;
		private System.Windows.Forms.RadioButton radioButtonGoConnList;
		private System.Windows.Forms.Label labelLogOff;
		private System.Windows.Forms.ComboBox comboBoxScreen;
		private System.Windows.Forms.Label labelScreen;
		private System.Windows.Forms.CheckBox checkBoxSecure;
		private System.Windows.Forms.CheckBox checkBoxSessionBar;
		private System.Windows.Forms.CheckBox checkBoxAutologin;

		// *********************************
		// public methods of VDMwizard class
		// *********************************

		public VDMwizard(string[] args)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// Defaults applied before any "-e" load, so a new connection starts at broker "4.6"
			// and index 0 ("Full Screen"); doEdit overwrites them when stored values exist.
			comboBoxBrokerVersion.Text = "4.6";
			comboBoxScreen.SelectedIndex = 0;

            // Check to see if we are editing, deleting, or starting a connection
            if (args.Length > 1)
            {
                // The name is set first because doEdit, doDelete and doStart all build their
                // registry paths from textBoxConnName. With fewer than two arguments, or an
                // unknown flag, the form opens empty for a new connection.
                textBoxConnName.Text = args[1];
                switch (args[0])
                {
                    case "-e": // editing a connection
                        doEdit();
                        break;

                    case "-d": // deleting a connection
                        doDelete();
                        Close();
                        break;

                    case "-s": // starting a connection
                        doStart();
                        break;
                }
            }
		}

		/// <summary>
		/// Builds the three tabs and wires the handlers that the rest of the class relies on: Load
		/// centres the form, LostFocus on the server box fixes its prefix, and the Secure,
		/// Autologin and IE-proxy check boxes react to state changes.
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonCancel = new System.Windows.Forms.Button();
			this.buttonOK = new System.Windows.Forms.Button();
			this.tabControlSettings = new System.Windows.Forms.TabControl();
			this.tabPageDefault = new System.Windows.Forms.TabPage();
			this.checkBoxSecure = new System.Windows.Forms.CheckBox();
			this.checkBoxAutologin = new System.Windows.Forms.CheckBox();
			this.textBoxDomain = new System.Windows.Forms.TextBox();
			this.labelDomain = new System.Windows.Forms.Label();
			this.textBoxPassword = new System.Windows.Forms.TextBox();
			this.labelPassword = new System.Windows.Forms.Label();
			this.textBoxUsername = new System.Windows.Forms.TextBox();
			this.labelUser = new System.Windows.Forms.Label();
			this.textBoxServer = new System.Windows.Forms.TextBox();
			this.labelServer = new System.Windows.Forms.Label();
			this.tabPageSession = new System.Windows.Forms.TabPage();
			this.checkBoxSessionBar = new System.Windows.Forms.CheckBox();
			this.radioButtonExit = new System.Windows.Forms.RadioButton();
			this.radioButtonLogout = new System.Windows.Forms.RadioButton();
			this.radioButtonGoConnList = new System.Windows.Forms.RadioButton();
			this.labelLogOff = new System.Windows.Forms.Label();
			this.comboBoxScreen = new System.Windows.Forms.ComboBox();
			this.labelScreen = new System.Windows.Forms.Label();
			this.tabPageAdvanced = new System.Windows.Forms.TabPage();
			this.comboBoxBrokerVersion = new System.Windows.Forms.ComboBox();
			this.checkBoxUseIEproxy = new System.Windows.Forms.CheckBox();
			this.textBoxProxy = new System.Windows.Forms.TextBox();
			this.labelProxy = new System.Windows.Forms.Label();
			this.labelbrokerURL = new System.Windows.Forms.Label();
			this.textBoxBrokersURL = new System.Windows.Forms.TextBox();
			this.labelBrokerVersion = new System.Windows.Forms.Label();
			this.textBoxConnName = new System.Windows.Forms.TextBox();
			this.labelConnName = new System.Windows.Forms.Label();
			this.tabControlSettings.SuspendLayout();
			this.tabPageDefault.SuspendLayout();
			this.tabPageSession.SuspendLayout();
			this.tabPageAdvanced.SuspendLayout();
			this.SuspendLayout();
			// 
			// buttonCancel
			// 
			this.buttonCancel.Location = new System.Drawing.Point(288, 224);
			this.buttonCancel.Name = "buttonCancel";
			this.buttonCancel.Size = new System.Drawing.Size(72, 24);
			this.buttonCancel.TabIndex = 3;
			this.buttonCancel.Text = "Cancel";
			this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(210, 224);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 24);
			this.buttonOK.TabIndex = 2;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// tabControlSettings
			// 
			this.tabControlSettings.Controls.Add(this.tabPageDefault);
			this.tabControlSettings.Controls.Add(this.tabPageSession);
			this.tabControlSettings.Controls.Add(this.tabPageAdvanced);
			this.tabControlSettings.Location = new System.Drawing.Point(3, 37);
			this.tabControlSettings.Name = "tabControlSettings";
			this.tabControlSettings.SelectedIndex = 0;
			this.tabControlSettings.Size = new System.Drawing.Size(357, 184);
			this.tabControlSettings.TabIndex = 1;
			// 
			// tabPageDefault
			// 
			this.tabPageDefault.Controls.Add(this.checkBoxSecure);
			this.tabPageDefault.Controls.Add(this.checkBoxAutologin);
			this.tabPageDefault.Controls.Add(this.textBoxDomain);
			this.tabPageDefault.Controls.Add(this.labelDomain);
			this.tabPageDefault.Controls.Add(this.textBoxPassword);
			this.tabPageDefault.Controls.Add(this.labelPassword);
			this.tabPageDefault.Controls.Add(this.textBoxUsername);
			this.tabPageDefault.Controls.Add(this.labelUser);
			this.tabPageDefault.Controls.Add(this.textBoxServer);
			this.tabPageDefault.Controls.Add(this.labelServer);
			this.tabPageDefault.Location = new System.Drawing.Point(4, 25);
			this.tabPageDefault.Name = "tabPageDefault";
			this.tabPageDefault.Size = new System.Drawing.Size(349, 155);
			this.tabPageDefault.Text = "General";
			// 
			// checkBoxSecure
			//       
			this.checkBoxSecure.Checked = true;
			this.checkBoxSecure.CheckState = System.Windows.Forms.CheckState.Checked;
			this.checkBoxSecure.Location = new System.Drawing.Point(94, 32);
			this.checkBoxSecure.Name = "checkBoxSecure";
			this.checkBoxSecure.Size = new System.Drawing.Size(106, 21);
			this.checkBoxSecure.TabIndex = 1;
			this.checkBoxSecure.Text = "Secure/https";
			this.checkBoxSecure.CheckStateChanged += new System.EventHandler(this.checkBoxSecure_CheckStateChanged);
			// 
			// checkBoxAutologin
			// 
			this.checkBoxAutologin.Location = new System.Drawing.Point(94, 131);
			this.checkBoxAutologin.Name = "checkBoxAutologin";
			this.checkBoxAutologin.Size = new System.Drawing.Size(106, 21);
			this.checkBoxAutologin.TabIndex = 5;
			this.checkBoxAutologin.Text = "Auto Login";
			this.checkBoxAutologin.CheckStateChanged += new System.EventHandler(this.checkBoxAutologin_CheckStateChanged);
			// 
			// textBoxDomain
			// 
			this.textBoxDomain.Location = new System.Drawing.Point(94, 107);
			this.textBoxDomain.Name = "textBoxDomain";
			this.textBoxDomain.Size = new System.Drawing.Size(248, 23);
			this.textBoxDomain.TabIndex = 4;
			// 
			// labelDomain
			// 
			this.labelDomain.Location = new System.Drawing.Point(5, 107);
			this.labelDomain.Name = "labelDomain";
			this.labelDomain.Size = new System.Drawing.Size(83, 23);
			this.labelDomain.Text = "Domain";
			// 
			// textBoxPassword
			// 
			this.textBoxPassword.Location = new System.Drawing.Point(94, 82);
			this.textBoxPassword.Name = "textBoxPassword";
			this.textBoxPassword.PasswordChar = '*';
			this.textBoxPassword.Size = new System.Drawing.Size(248, 23);
			this.textBoxPassword.TabIndex = 3;
			// 
			// labelPassword
			// 
			this.labelPassword.Location = new System.Drawing.Point(5, 82);
			this.labelPassword.Name = "labelPassword";
			this.labelPassword.Size = new System.Drawing.Size(83, 23);
			this.labelPassword.Text = "Password";
			// 
			// textBoxUsername
			// 
			this.textBoxUsername.Location = new System.Drawing.Point(94, 57);
			this.textBoxUsername.Name = "textBoxUsername";
			this.textBoxUsername.Size = new System.Drawing.Size(248, 23);
			this.textBoxUsername.TabIndex = 2;
			// 
			// labelUser
			// 
			this.labelUser.Location = new System.Drawing.Point(5, 57);
			this.labelUser.Name = "labelUser";
			this.labelUser.Size = new System.Drawing.Size(83, 23);
			this.labelUser.Text = "Username";
			// 
			// textBoxServer
			// 
			this.textBoxServer.Location = new System.Drawing.Point(94, 5);
			this.textBoxServer.Name = "textBoxServer";
			this.textBoxServer.Size = new System.Drawing.Size(248, 23);
			this.textBoxServer.TabIndex = 0;
			this.textBoxServer.LostFocus += new System.EventHandler(this.textBoxServer_LostFocus);
			// 
			// labelServer
			// 
			this.labelServer.Location = new System.Drawing.Point(5, 5);
			this.labelServer.Name = "labelServer";
			this.labelServer.Size = new System.Drawing.Size(83, 23);
			this.labelServer.Text = "Server";
			// 
			// tabPageSession
			// 
			this.tabPageSession.Controls.Add(this.checkBoxSessionBar);
			this.tabPageSession.Controls.Add(this.radioButtonExit);
			this.tabPageSession.Controls.Add(this.radioButtonLogout);
			this.tabPageSession.Controls.Add(this.radioButtonGoConnList);
			this.tabPageSession.Controls.Add(this.labelLogOff);
			this.tabPageSession.Controls.Add(this.comboBoxScreen);
			this.tabPageSession.Controls.Add(this.labelScreen);
			this.tabPageSession.Location = new System.Drawing.Point(4, 25);
			this.tabPageSession.Name = "tabPageSession";
			this.tabPageSession.Size = new System.Drawing.Size(349, 155);
			this.tabPageSession.Text = "Session Settings";
			// 
			// checkBoxSessionBar
			// 
			this.checkBoxSessionBar.Location = new System.Drawing.Point(19, 41);
			this.checkBoxSessionBar.Name = "checkBoxSessionBar";
			this.checkBoxSessionBar.Size = new System.Drawing.Size(321, 20);
			this.checkBoxSessionBar.TabIndex = 1;
			this.checkBoxSessionBar.Text = "Hides RDP session bar";
			// 
			// radioButtonExit
			// 
			this.radioButtonExit.Location = new System.Drawing.Point(19, 123);
			this.radioButtonExit.Name = "radioButtonExit";
			this.radioButtonExit.Size = new System.Drawing.Size(322, 20);
			this.radioButtonExit.TabIndex = 4;
			this.radioButtonExit.TabStop = false;
			this.radioButtonExit.Text = "Exit View Client";
			// 
			// radioButtonLogout
			// 
			this.radioButtonLogout.Location = new System.Drawing.Point(19, 104);
			this.radioButtonLogout.Name = "radioButtonLogout";
			this.radioButtonLogout.Size = new System.Drawing.Size(322, 20);
			this.radioButtonLogout.TabIndex = 3;
			this.radioButtonLogout.TabStop = false;
			this.radioButtonLogout.Text = "Log out View Client";
			// 
			// radioButtonGoConnList
			// 
			this.radioButtonGoConnList.Checked = true;
			this.radioButtonGoConnList.Location = new System.Drawing.Point(19, 85);
			this.radioButtonGoConnList.Name = "radioButtonGoConnList";
			this.radioButtonGoConnList.Size = new System.Drawing.Size(322, 20);
			this.radioButtonGoConnList.TabIndex = 2;
			this.radioButtonGoConnList.Text = "Back to connection list";
			// 
			// labelLogOff
			// 
			this.labelLogOff.Location = new System.Drawing.Point(4, 65);
			this.labelLogOff.Name = "labelLogOff";
			this.labelLogOff.Size = new System.Drawing.Size(337, 20);
			this.labelLogOff.Text = "Desktop log off action:";
			// 
			// comboBoxScreen
			// 
			this.comboBoxScreen.Items.Add("Full Screen");
			this.comboBoxScreen.Items.Add("Window");
			this.comboBoxScreen.Items.Add("Span to multi monitors");
			this.comboBoxScreen.Location = new System.Drawing.Point(92, 11);
			this.comboBoxScreen.Name = "comboBoxScreen";
			this.comboBoxScreen.Size = new System.Drawing.Size(248, 23);
			this.comboBoxScreen.TabIndex = 0;
			// 
			// labelScreen
			// 
			this.labelScreen.Location = new System.Drawing.Point(3, 11);
			this.labelScreen.Name = "labelScreen";
			this.labelScreen.Size = new System.Drawing.Size(88, 20);
			this.labelScreen.Text = "Screen layout";
			// 
			// tabPageAdvanced
			// 
			this.tabPageAdvanced.Controls.Add(this.comboBoxBrokerVersion);
			this.tabPageAdvanced.Controls.Add(this.checkBoxUseIEproxy);
			this.tabPageAdvanced.Controls.Add(this.textBoxProxy);
			this.tabPageAdvanced.Controls.Add(this.labelProxy);			
			this.tabPageAdvanced.Controls.Add(this.labelbrokerURL);
			this.tabPageAdvanced.Controls.Add(this.textBoxBrokersURL);
			this.tabPageAdvanced.Controls.Add(this.labelBrokerVersion);
			this.tabPageAdvanced.Location = new System.Drawing.Point(4, 25);
			this.tabPageAdvanced.Name = "tabPageAdvanced";
			this.tabPageAdvanced.Size = new System.Drawing.Size(349, 155);
			this.tabPageAdvanced.Text = "Advanced";
			// 
			// comboBoxBrokerVersion
			// 
			this.comboBoxBrokerVersion.Items.Add("4.6");
			this.comboBoxBrokerVersion.Items.Add("4.5");
			this.comboBoxBrokerVersion.Items.Add("4.0");
			this.comboBoxBrokerVersion.Items.Add("3.1");
			this.comboBoxBrokerVersion.Items.Add("3.0");
			this.comboBoxBrokerVersion.Items.Add("2.1");
			this.comboBoxBrokerVersion.Items.Add("2.0");
			this.comboBoxBrokerVersion.Location = new System.Drawing.Point(92, 56);
			this.comboBoxBrokerVersion.Name = "comboBoxBrokerVersion";
			this.comboBoxBrokerVersion.Size = new System.Drawing.Size(248, 23);
			this.comboBoxBrokerVersion.TabIndex = 1;
			// 
			// checkBoxUseIEproxy
			// 
			this.checkBoxUseIEproxy.Location = new System.Drawing.Point(92, 107);
			this.checkBoxUseIEproxy.Name = "checkBoxUseIEproxy";
			this.checkBoxUseIEproxy.Size = new System.Drawing.Size(248, 21);
			this.checkBoxUseIEproxy.TabIndex = 3;
			this.checkBoxUseIEproxy.Text = "Use Internet Explorer Proxy";
			this.checkBoxUseIEproxy.CheckStateChanged += new System.EventHandler(this.checkBoxUseIEproxy_CheckStateChanged);
			// 
			// textBoxProxy
			// 
			this.textBoxProxy.Location = new System.Drawing.Point(92, 82);
			this.textBoxProxy.Name = "textBoxProxy";
			this.textBoxProxy.Size = new System.Drawing.Size(248, 23);
			this.textBoxProxy.TabIndex = 2;
			// 
			// labelProxy
			// 
			this.labelProxy.Location = new System.Drawing.Point(3, 82);
			this.labelProxy.Name = "labelProxy";
			this.labelProxy.Size = new System.Drawing.Size(83, 23);
			this.labelProxy.Text = "Proxy:Port";
			// 
			// labelbrokerURL
			// 
			this.labelbrokerURL.Location = new System.Drawing.Point(3, 32);
			this.labelbrokerURL.Name = "labelbrokerURL";
			this.labelbrokerURL.Size = new System.Drawing.Size(83, 23);
			this.labelbrokerURL.Text = "Broker URL";
			this.labelbrokerURL.Visible = false;
			// 
			// textBoxBrokersURL
			// 
			this.textBoxBrokersURL.Location = new System.Drawing.Point(92, 32);
			this.textBoxBrokersURL.Name = "textBoxBrokersURL";
			this.textBoxBrokersURL.ReadOnly = true;
			this.textBoxBrokersURL.Size = new System.Drawing.Size(248, 23);
			this.textBoxBrokersURL.TabIndex = 0;
			this.textBoxBrokersURL.Text = "/broker/xml";
			this.textBoxBrokersURL.Visible = false;
			// 
			// labelBrokerVersion
			// 
			this.labelBrokerVersion.Location = new System.Drawing.Point(3, 57);
			this.labelBrokerVersion.Name = "labelBrokerVersion";
			this.labelBrokerVersion.Size = new System.Drawing.Size(104, 23);
			this.labelBrokerVersion.Text = "Broker Version";
			// 
			// textBoxConnName
			// 
			this.textBoxConnName.Location = new System.Drawing.Point(112, 8);
			this.textBoxConnName.Name = "textBoxConnName";
			this.textBoxConnName.Size = new System.Drawing.Size(244, 23);
			this.textBoxConnName.TabIndex = 0;
			// 
			// labelConnName
			// 
			this.labelConnName.Location = new System.Drawing.Point(4, 8);
			this.labelConnName.Name = "labelConnName";
			this.labelConnName.Size = new System.Drawing.Size(112, 23);
			this.labelConnName.Text = "Connection Name";
			// 
			// VDMwizard
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(363, 251);
			this.Controls.Add(this.textBoxConnName);
			this.Controls.Add(this.labelConnName);
			this.Controls.Add(this.buttonCancel);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.tabControlSettings);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "VDMwizard";
			this.Text = "View Client Connection Wizard";
			this.Load += new System.EventHandler(this.VDMwizard_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.VDMwizard_Closing);
			this.tabControlSettings.ResumeLayout(false);
			this.tabPageDefault.ResumeLayout(false);
			this.tabPageSession.ResumeLayout(false);
			this.tabPageAdvanced.ResumeLayout(false);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		
		//
		// public methods
		//
		public string EncryptString(string plainText)
		{
			// Each character is multiplied by a factor that starts at 2 and grows by one per
			// character. Example: "ab" gives 97*2=194 and 98*3=294, written as the chars 194 and
			// 294.
			char[] pass = plainText.ToCharArray();
			int i = 2;
			string retstring=String.Empty;
			foreach (char p in pass)
			{
				// A product that one char can't hold (past 16 bits, or a surrogate) is written as
				// the code point 0x100000 + p instead, a surrogate pair.
				int c = p*i;
				if (c > 0xFFFF || char.IsSurrogate((char)c))
					retstring += char.ConvertFromUtf32(0x100000 + p);
				else
					retstring += char.ToString((char)c);
				i += 1;
			}

			return retstring;
		}//end EncryptString


		/// <summary>
		/// Reverses EncryptString by dividing each char by the same growing factor. Example: chars
		/// 194 and 294 give 194/2=97 ('a') and 294/3=98 ('b').
		/// </summary>
		public string DecryptString(string encryptedText)
		{
			char[] pass = encryptedText.ToCharArray();
			int i = 2;
			string retstring=String.Empty;
			for (int n = 0; n < pass.Length; n++)
			{
				char c = (char)(pass[n]/i);
				// For a surrogate pair whose code point is at least 0x100000, the original char is
				// that code point minus 0x100000. The n++ skips the low surrogate, so i still
				// advances only once per original character, matching EncryptString.
				if (char.IsSurrogatePair(encryptedText, n) && char.ConvertToUtf32(encryptedText, n) >= 0x100000)
					c = (char)(char.ConvertToUtf32(encryptedText, n++) - 0x100000);
				retstring += char.ToString(c);
				i += 1;
			}

			return retstring;
		}//end DecryptString




        // *********************************
        // private methods of VDMwizard class
        // *********************************
		private static string EscapeQuotes(string value)
		{
			if (value == null)
				return value;
			// Example: My"Conn becomes My\"Conn, so the name can sit inside the double-quoted
			// command-line arguments built in doStart and writeConnectionRegistry.
			return value.Replace("\"", "\\\"");
		}//end EscapeQuotes


		private void doEdit()
		{
			try
			{
				// Example: name "Work" reads from ...\VDM\Connections\Work\settings.
				string strKeyPath = CONN_REGISTRY_ROOT +"\\"+ textBoxConnName.Text +"\\"+"settings";

				string server = (string)Registry.GetValue(strKeyPath, "server", "");
				
				if (server!=null) 
					textBoxServer.Text=server;
				else
					Registry.SetValue(strKeyPath, "server", ""); 

				if (textBoxServer.Text.Length >0) 
				{
					if (textBoxServer.Text.IndexOf("https://") ==0) 
					{
						checkBoxSecure.Checked = true;
					}//end if
					else 
						checkBoxSecure.Checked = false;
				}//end if

				textBoxUsername.Text = (string)Registry.GetValue(strKeyPath, "username", "");

				string password = (string)Registry.GetValue(strKeyPath, "password", "");

				textBoxPassword.Text = DecryptString(password);
			
				textBoxDomain.Text = (string)Registry.GetValue(strKeyPath, "domain", "");

				string autologin = (string)Registry.GetValue(strKeyPath, "autologin", "false");
				if (autologin != null)
				{
					// Only the exact string "true" checks the box; checking it runs
					// checkBoxAutologin_CheckStateChanged, which disables the Logout option.
					if (autologin == "true") 
						checkBoxAutologin.Checked = true;
				}//end if

				textBoxBrokersURL.Text = (string)Registry.GetValue(strKeyPath, "brokersURL", "/broker/xml");
				
				string brokerVersion = (string)Registry.GetValue(strKeyPath, "brokerVersion", "4.6");

				// The displayed and stored versions differ at the low end. Stored "2.0" shows as
				// "2.1", and any other unmatched value shows as "2.0". writeConnectionRegistry
				// maps these back: "2.1" is stored as "2.0", and "2.0" is stored as "1.0".
				if (brokerVersion == "4.6") 
					comboBoxBrokerVersion.Text = "4.6";
				else if (brokerVersion == "4.5") 
					comboBoxBrokerVersion.Text = "4.5";
				else if (brokerVersion == "4.0") 
					comboBoxBrokerVersion.Text = "4.0";
				else if (brokerVersion == "3.1") 
					comboBoxBrokerVersion.Text = "3.1";
				else if (brokerVersion == "3.0") 
					comboBoxBrokerVersion.Text = "3.0";
				else if (brokerVersion == "2.0") 
					comboBoxBrokerVersion.Text = "2.1";
				else 
					comboBoxBrokerVersion.Text = "2.0";
				

				textBoxProxy.Text = (string)Registry.GetValue(strKeyPath, "proxy", "");

				string hideRDPbar = (string)Registry.GetValue(strKeyPath, "hideRDPbar", "false");

				if (hideRDPbar != null)
				{
					if (hideRDPbar == "true")
						checkBoxSessionBar.Checked = true;
				}//end if

				string useIEproxy = (string)Registry.GetValue(strKeyPath, "useIEproxy", "false");

				if (useIEproxy != null)
				{
					if (useIEproxy == "true") 
						checkBoxUseIEproxy.Checked = true;
				}//end if

				// The name is the registry key, so it is locked while editing; a changed name
				// would save to a different key.
				textBoxConnName.Enabled = false;

			
				string screenMode = (string)Registry.GetValue(strKeyPath, "ScreenMode", "0");

				if (screenMode != null && screenMode.Length!=0)
				{
					// The stored value is the combo index written by writeConnectionRegistry (0 to
					// 2). A non-numeric or out-of-range value throws into the empty catch, and
					// LogoffMode is then never loaded.
					comboBoxScreen.SelectedIndex = int.Parse(screenMode);
				}//end if
				else
				{
					Registry.SetValue(strKeyPath, "ScreenMode", "0");
					comboBoxScreen.SelectedIndex = 0;
				}//end if - else

				string logoffMode = (string)Registry.GetValue(strKeyPath, "LogoffMode", "0");

				if (logoffMode != null && logoffMode.Length != 0)
				{
					// Any value other than 0, 1 or 2 leaves the designer default, "Back to
					// connection list", selected.
					if (int.Parse(logoffMode) == 0)
						radioButtonGoConnList.Checked = true;
					else if (int.Parse(logoffMode) == 1)
						radioButtonLogout.Checked = true;
					else if (int.Parse(logoffMode) == 2)
						radioButtonExit.Checked = true;
				}//end if
				else
				{
					Registry.SetValue(strKeyPath, "LogoffMode", "0");
					radioButtonGoConnList.Checked = true;
				}//end if - else
			}//end try
			catch (Exception) 
			{
			}
		}//end doEdit


		private void doDelete()
		{
			try
			{
				// Removes the connection key together with its settings subkey. A missing key or a
				// write failure lands in the catch and shows the warning.
				Registry.LocalMachine.DeleteSubKeyTree(CONNS_REG_PATH+"\\"+textBoxConnName.Text);
				Registry.LocalMachine.Close();
			}
			catch (Exception) 
			{
				System.Windows.Forms.MessageBox.Show("Error: Cannot delete connection from registry", "Cannot Delete Connection!", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, 
					System.Windows.Forms.MessageBoxDefaultButton.Button1);
			}//end catch
		}//end doDelete


		private void doStart()
		{
			System.Diagnostics.Process proc = new System.Diagnostics.Process();
			proc.StartInfo.FileName = "VDMclient.exe";
			// The client receives the connection's full registry path, quoted, rather than
			// individual settings. WaitForExit blocks this thread until the client process ends,
			// and only then is the form closed.
			proc.StartInfo.Arguments ="\""+ CONN_REGISTRY_ROOT + "\\" + EscapeQuotes(textBoxConnName.Text) +"\"";
			proc.Start();
			proc.WaitForExit();
			Close();		
		}//end doStart

		
		private void checkBoxUseIEproxy_CheckStateChanged(object sender, System.EventArgs e)
		{
			// The proxy text stays in the box and is still saved; only editing is blocked while
			// the IE proxy is chosen.
			if (checkBoxUseIEproxy.Checked == true)
				textBoxProxy.Enabled = false;
			else textBoxProxy.Enabled = true;
		}//end checkBoxUseIEproxy_CheckStateChanged


		//
		// Formatting functions
		//
		public void CenterForm(object i_form)
		{
			try
			{
				Form form = (Form) i_form;

				Screen screen = Screen.PrimaryScreen;

				Rectangle workingRectangle = screen.WorkingArea;

				// Only the working area's size is used, not its offset. Example: an 800x600 area
				// with this 363x251 form gives (218, 174). A non-Form argument throws into the
				// empty catch and nothing moves.
				Point p = new Point((workingRectangle.Width - form.Width) / 2, (workingRectangle.Height - form.Height) / 2);

				form.Location = p;
			}//end try
			catch (Exception)
			{
			}//end catch
		}//end CenterForm



		private void VDMwizard_Load(object sender, System.EventArgs e)
		{
			CenterForm(this);
		}//end VDMwizard_Load
		
		private void buttonCancel_Click(object sender, System.EventArgs e)
		{
			Close();
		}//end buttonCancel_Click


		private void writeConnectionRegistry()
		{
			try
			{
				// The top-level values store command lines that call this program with "-d", "-e"
				// and "-s", the flags the constructor handles. The values under "settings" are the
				// ones doEdit reads back.
				string baseKeyPath = CONN_REGISTRY_ROOT+"\\"+textBoxConnName.Text;
				Registry.SetValue(baseKeyPath, "Description", textBoxConnName.Text);
				Registry.SetValue(baseKeyPath, "DeleteExe", "VDMConWiz.exe");
				Registry.SetValue(baseKeyPath, "DeleteCmdLineArgs", "-d \"" + EscapeQuotes(textBoxConnName.Text) + "\"");
				Registry.SetValue(baseKeyPath, "PropertiesExe", "VDMConWiz.exe");
				Registry.SetValue(baseKeyPath, "PropertiesCmdLineArgs", "-e \"" + EscapeQuotes(textBoxConnName.Text) + "\"");
				Registry.SetValue(baseKeyPath, "StartExe", "VDMConWiz.exe");
				Registry.SetValue(baseKeyPath, "StartCmdLineArgs", "-s \"" + EscapeQuotes(textBoxConnName.Text) +"\"");
				
				string strKeyPath = baseKeyPath + "\\settings";
				Registry.SetValue(strKeyPath, "server", textBoxServer.Text);
				Registry.SetValue(strKeyPath, "username", textBoxUsername.Text);
				
				// Stored in the form EncryptString produces; doEdit passes it through
				// DecryptString.
				Registry.SetValue(strKeyPath, "password", EncryptString(textBoxPassword.Text));
				Registry.SetValue(strKeyPath, "domain", textBoxDomain.Text);

				if (checkBoxAutologin.Checked)
					Registry.SetValue(strKeyPath, "autologin", "true");
				else Registry.SetValue(strKeyPath, "autologin", "false");
				Registry.SetValue(strKeyPath, "brokersURL", textBoxBrokersURL.Text);

				if (comboBoxBrokerVersion.Text == "4.6")
					Registry.SetValue(strKeyPath, "brokerVersion","4.6");
				else if (comboBoxBrokerVersion.Text == "4.5")
					Registry.SetValue(strKeyPath, "brokerVersion","4.5");
				else if (comboBoxBrokerVersion.Text == "4.0")
					Registry.SetValue(strKeyPath, "brokerVersion","4.0");
				else if (comboBoxBrokerVersion.Text == "3.1")
					Registry.SetValue(strKeyPath, "brokerVersion","3.1");
				else if (comboBoxBrokerVersion.Text == "3.0")
					Registry.SetValue(strKeyPath, "brokerVersion","3.0");
				else if (comboBoxBrokerVersion.Text == "2.1")
					Registry.SetValue(strKeyPath, "brokerVersion","2.0");
				else
					Registry.SetValue(strKeyPath, "brokerVersion","1.0");

				Registry.SetValue(strKeyPath, "proxy", textBoxProxy.Text);

				if (checkBoxUseIEproxy.Checked) 
					Registry.SetValue(strKeyPath, "useIEproxy","true");
				else Registry.SetValue(strKeyPath, "useIEproxy", "false");
				
				if (checkBoxSessionBar.Checked)
					Registry.SetValue(strKeyPath, "hideRDPbar","true");
				else Registry.SetValue(strKeyPath, "hideRDPbar", "false");

				// If no radio button is checked, LogoffMode is not written, and any earlier value
				// stays in place.
				if (radioButtonGoConnList.Checked)
					Registry.SetValue(strKeyPath, "LogoffMode","0");
				else if (radioButtonLogout.Checked)
					Registry.SetValue(strKeyPath, "LogoffMode","1");
				else if (radioButtonExit.Checked)
					Registry.SetValue(strKeyPath, "LogoffMode","2");

				// Stores the index, not the text, matching the int.Parse in doEdit.
				Registry.SetValue(strKeyPath, "ScreenMode", comboBoxScreen.SelectedIndex.ToString());

				Registry.LocalMachine.Close();
			}//end try
			catch (Exception) 
			{
				System.Windows.Forms.MessageBox.Show("Error: Cannot write settings to registry", "Cannot Save Connection!", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, 
					System.Windows.Forms.MessageBoxDefaultButton.Button1);
			}
		}//end writeConnectionRegistry methods


		private void buttonOK_Click(object sender, System.EventArgs e)
		{	
			// An empty name would make the connection key path the Connections root itself, so the
			// dialog is kept open instead.
			if (textBoxConnName.Text.Length < 1) 
			{
				System.Windows.Forms.MessageBox.Show("Error: Connection name cannot be empty.", "Cannot Save Connection!", 
					System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning, 
					System.Windows.Forms.MessageBoxDefaultButton.Button1);
				return;
			}//end if

			writeConnectionRegistry();

			// The form closes even if the write failed; writeConnectionRegistry has already shown
			// its own warning.
			Close();	
		}//end buttonOK_Click

		private void VDMwizard_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			System.GC.Collect();
		}//end VDMwizard_Closing

		private void textboxes_changed(object sender, System.EventArgs e)
		{

		}


		private void checkBoxSecure_CheckStateChanged(object sender, System.EventArgs e)
		{
			string tServer = textBoxServer.Text;
			if (textBoxServer.Text.Length >0) 
			{
				try 
				{
					tServer = textBoxServer.Text.Replace("https://","");
					tServer = tServer.Replace("http://","");
				}//end try
				catch {}
			
				if (checkBoxSecure.Checked) 
					textBoxServer.Text = "https://" + tServer;
				else textBoxServer.Text = "http://" + tServer;
			}//end if
		}//end checkBoxSecure_CheckStateChanged

		private void textBoxServer_LostFocus(object sender, System.EventArgs e)
		{

			if (textBoxServer.Text.Length ==0)
				return;

			
			if (checkBoxSecure.Checked) 
			{
				if (textBoxServer.Text.IndexOf("https://") == 0) 
					return;

				try 
				{
					string tServer = textBoxServer.Text.Replace("http://","");
					textBoxServer.Text = "https://" + tServer;
				}//end try
				catch {}
			}//end if
			else 
			{
				if (textBoxServer.Text.IndexOf("http://") == 0) 
					return;

				try 
				{
					string tServer = textBoxServer.Text.Replace("https://","");
					textBoxServer.Text = "http://" + tServer;
				}//end try
				catch {}
			}//end else
		}//end textBoxServer_LostFocus

		private void checkBoxAutologin_CheckStateChanged(object sender, System.EventArgs e)
		{
			// With auto login on, "Log out View Client" is disabled, and if it was selected the
			// choice moves to "Back to connection list"; unchecking only re-enables it.
			if (checkBoxAutologin.Checked) 
			{
				radioButtonLogout.Enabled =false;

				if (radioButtonLogout.Checked == true) radioButtonGoConnList.Checked = true;
			}//end if
			else 
				radioButtonLogout.Enabled = true;
		}//end checkBoxAutologin_CheckStateChanged
	}//end VDMwizard class
}//end namespace VDMConWiz
