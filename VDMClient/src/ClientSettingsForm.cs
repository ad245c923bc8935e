using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace VDMClient
{
    /// <summary>
    /// Settings dialog that edits VCF.LI_Default and mirrors every value under
    /// REGISTRY_CONFIG_ROOT; VCF's fields are updated only after the matching registry writes
    /// succeed.
    /// </summary>
    public class ClientSettingsForm : System.Windows.Forms.Form
    {
        private const string CONFIG_FILE_PATH = "loginconfig.xml";
        /// <summary>
        /// Registry.GetValue returns null when this key does not exist, and Registry.SetValue
        /// creates the key if it is missing.
        /// </summary>
        private const string REGISTRY_CONFIG_ROOT = @"HKEY_LOCAL_MACHINE\Software\IXVEVO\WBT\VDMClient";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button buttonApply;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Button buttonOK;
        private System.Windows.Forms.TabControl tabControlSettings;
        private System.Windows.Forms.TabPage tabPageDefault;
        private System.Windows.Forms.CheckBox checkBoxAutologin;
        private System.Windows.Forms.TextBox textBoxDomain;
        private System.Windows.Forms.Label labelDomain;
        private System.Windows.Forms.TextBox textBoxPassword;
        private System.Windows.Forms.Label labelPassword;
        private System.Windows.Forms.TextBox textBoxUsername;
        private System.Windows.Forms.Label labelUser;
        private System.Windows.Forms.TextBox textBoxServer;
        private System.Windows.Forms.Label labelServer;
        private System.Windows.Forms.TabPage tabPageAdvanced;
        private System.Windows.Forms.TextBox textBoxProxy;
        private System.Windows.Forms.Label labelProxy;
        private System.Windows.Forms.Label labelbrokerURL;
        private System.Windows.Forms.TextBox textBoxBrokersURL;
        private System.Windows.Forms.Label labelBrokerVersion;
        private System.Windows.Forms.CheckBox checkBoxUseIEproxy;
        private System.Windows.Forms.ComboBox comboBoxBrokerVersion;
        private System.Windows.Forms.TabPage tabSession;
        private System.Windows.Forms.Label labelScreen;
        private System.Windows.Forms.ComboBox comboBoxScreen;
        private System.Windows.Forms.RadioButton radioButtonExit;
        private System.Windows.Forms.RadioButton radioButtonLogout;
        private System.Windows.Forms.RadioButton radioButtonGoConnList;
        private System.Windows.Forms.Label labelLogOff;
        private System.Windows.Forms.CheckBox checkBoxSecure;
        private System.Windows.Forms.CheckBox checkBoxSessionBar;

        /// <summary>
        /// The owning main form, passed to the constructor. Its LI_Default fields are both the
        /// source for init and the target of writeConfigRegistry. It also supplies EncryptString,
        /// CleanLoginScreen and CenterForm.
        /// </summary>
        private VDMclientForm VCF;
        /// <summary>
        /// True while the controls match what was last loaded or saved. textboxes_changed clears it
        /// and a successful writeConfigRegistry sets it again. A failed write leaves it false, so a
        /// later Apply or OK tries the whole save again.
        /// </summary>
        private bool SAVED;

        /// <summary>
        /// Releases the designer container only on explicit disposal, when disposing is true. The
        /// base class then disposes the form and its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.buttonApply = new System.Windows.Forms.Button();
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
            this.tabSession = new System.Windows.Forms.TabPage();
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
            this.labelbrokerURL = new System.Windows.Forms.Label();
            this.textBoxBrokersURL = new System.Windows.Forms.TextBox();
            this.textBoxProxy = new System.Windows.Forms.TextBox();
            this.labelProxy = new System.Windows.Forms.Label();
            this.labelBrokerVersion = new System.Windows.Forms.Label();
            this.tabControlSettings.SuspendLayout();
            this.tabPageDefault.SuspendLayout();
            this.tabSession.SuspendLayout();
            this.tabPageAdvanced.SuspendLayout();
            this.SuspendLayout();
            // 
            // buttonApply
            // 
            this.buttonApply.Location = new System.Drawing.Point(288, 210);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new System.Drawing.Size(72, 24);
            this.buttonApply.TabIndex = 3;
            this.buttonApply.Text = "Apply";
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(210, 210);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(72, 24);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // buttonOK
            // 
            this.buttonOK.Location = new System.Drawing.Point(132, 210);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new System.Drawing.Size(72, 24);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "OK";
            this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // tabControlSettings
            // 
            this.tabControlSettings.Controls.Add(this.tabPageDefault);
            this.tabControlSettings.Controls.Add(this.tabSession);
            this.tabControlSettings.Controls.Add(this.tabPageAdvanced);
            this.tabControlSettings.Location = new System.Drawing.Point(3, 3);
            this.tabControlSettings.Name = "tabControlSettings";
            this.tabControlSettings.SelectedIndex = 0;
            this.tabControlSettings.Size = new System.Drawing.Size(357, 201);
            this.tabControlSettings.TabIndex = 0;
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
            this.tabPageDefault.Size = new System.Drawing.Size(349, 172);
            this.tabPageDefault.Text = "Default Info";
            // 
            // checkBoxSecure
            // 
            this.checkBoxSecure.Checked = true;
            this.checkBoxSecure.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSecure.Location = new System.Drawing.Point(94, 33);
            this.checkBoxSecure.Name = "checkBoxSecure";
            this.checkBoxSecure.Size = new System.Drawing.Size(106, 21);
            this.checkBoxSecure.TabIndex = 1;
            this.checkBoxSecure.Text = "Secure/https";
            this.checkBoxSecure.CheckStateChanged += new System.EventHandler(this.checkBoxSecure_CheckStateChanged);
            // 
            // checkBoxAutologin
            // 
            this.checkBoxAutologin.Location = new System.Drawing.Point(94, 148);
            this.checkBoxAutologin.Name = "checkBoxAutologin";
            this.checkBoxAutologin.Size = new System.Drawing.Size(106, 21);
            this.checkBoxAutologin.TabIndex = 5;
            this.checkBoxAutologin.Text = "Auto Login";
            this.checkBoxAutologin.CheckStateChanged += new System.EventHandler(this.checkBoxAutologin_CheckStateChanged);
            // 
            // textBoxDomain
            // 
            this.textBoxDomain.Location = new System.Drawing.Point(94, 118);
            this.textBoxDomain.Name = "textBoxDomain";
            this.textBoxDomain.Size = new System.Drawing.Size(248, 23);
            this.textBoxDomain.TabIndex = 4;
            this.textBoxDomain.TextChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // labelDomain
            // 
            this.labelDomain.Location = new System.Drawing.Point(5, 118);
            this.labelDomain.Name = "labelDomain";
            this.labelDomain.Size = new System.Drawing.Size(83, 23);
            this.labelDomain.Text = "Domain";
            // 
            // textBoxPassword
            // 
            this.textBoxPassword.Location = new System.Drawing.Point(94, 89);
            this.textBoxPassword.Name = "textBoxPassword";
            this.textBoxPassword.PasswordChar = '*';
            this.textBoxPassword.Size = new System.Drawing.Size(248, 23);
            this.textBoxPassword.TabIndex = 3;
            this.textBoxPassword.TextChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // labelPassword
            // 
            this.labelPassword.Location = new System.Drawing.Point(5, 89);
            this.labelPassword.Name = "labelPassword";
            this.labelPassword.Size = new System.Drawing.Size(83, 23);
            this.labelPassword.Text = "Password";
            // 
            // textBoxUsername
            // 
            this.textBoxUsername.Location = new System.Drawing.Point(94, 60);
            this.textBoxUsername.Name = "textBoxUsername";
            this.textBoxUsername.Size = new System.Drawing.Size(248, 23);
            this.textBoxUsername.TabIndex = 2;
            this.textBoxUsername.TextChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // labelUser
            // 
            this.labelUser.Location = new System.Drawing.Point(5, 60);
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
            this.textBoxServer.TextChanged += new System.EventHandler(this.textboxes_changed);
            this.textBoxServer.LostFocus += new System.EventHandler(this.textBoxServer_LostFocus);
            // 
            // labelServer
            // 
            this.labelServer.Location = new System.Drawing.Point(5, 5);
            this.labelServer.Name = "labelServer";
            this.labelServer.Size = new System.Drawing.Size(83, 23);
            this.labelServer.Text = "Server";
            // 
            // tabSession
            // 
            this.tabSession.Controls.Add(this.checkBoxSessionBar);
            this.tabSession.Controls.Add(this.radioButtonExit);
            this.tabSession.Controls.Add(this.radioButtonLogout);
            this.tabSession.Controls.Add(this.radioButtonGoConnList);
            this.tabSession.Controls.Add(this.labelLogOff);
            this.tabSession.Controls.Add(this.comboBoxScreen);
            this.tabSession.Controls.Add(this.labelScreen);
            this.tabSession.Location = new System.Drawing.Point(4, 25);
            this.tabSession.Name = "tabSession";
            this.tabSession.Size = new System.Drawing.Size(349, 172);
            this.tabSession.Text = "Session Settings";
            // 
            // checkBoxSessionBar
            // 
            this.checkBoxSessionBar.Location = new System.Drawing.Point(18, 51);
            this.checkBoxSessionBar.Name = "checkBoxSessionBar";
            this.checkBoxSessionBar.Size = new System.Drawing.Size(322, 20);
            this.checkBoxSessionBar.TabIndex = 1;
            this.checkBoxSessionBar.Text = "Hides RDP session bar";
            this.checkBoxSessionBar.Click += new System.EventHandler(this.textboxes_changed);
            // 
            // radioButtonExit
            // 
            this.radioButtonExit.Location = new System.Drawing.Point(18, 136);
            this.radioButtonExit.Name = "radioButtonExit";
            this.radioButtonExit.Size = new System.Drawing.Size(322, 20);
            this.radioButtonExit.TabIndex = 4;
            this.radioButtonExit.TabStop = false;
            this.radioButtonExit.Text = "Exit View Client";
            this.radioButtonExit.CheckedChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // radioButtonLogout
            // 
            this.radioButtonLogout.Location = new System.Drawing.Point(18, 117);
            this.radioButtonLogout.Name = "radioButtonLogout";
            this.radioButtonLogout.Size = new System.Drawing.Size(322, 20);
            this.radioButtonLogout.TabIndex = 3;
            this.radioButtonLogout.TabStop = false;
            this.radioButtonLogout.Text = "Log out View Client";
            this.radioButtonLogout.CheckedChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // radioButtonGoConnList
            // 
            this.radioButtonGoConnList.Checked = true;
            this.radioButtonGoConnList.Location = new System.Drawing.Point(18, 98);
            this.radioButtonGoConnList.Name = "radioButtonGoConnList";
            this.radioButtonGoConnList.Size = new System.Drawing.Size(322, 20);
            this.radioButtonGoConnList.TabIndex = 2;
            this.radioButtonGoConnList.Text = "Back to connection list";
            this.radioButtonGoConnList.CheckedChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // labelLogOff
            // 
            this.labelLogOff.Location = new System.Drawing.Point(3, 78);
            this.labelLogOff.Name = "labelLogOff";
            this.labelLogOff.Size = new System.Drawing.Size(337, 20);
            this.labelLogOff.Text = "Desktop log off action:";
            // 
            // comboBoxScreen
            // 
            this.comboBoxScreen.Items.Add("Full Screen");
            this.comboBoxScreen.Items.Add("Window");
            this.comboBoxScreen.Items.Add("Span to multi monitors");
            this.comboBoxScreen.Location = new System.Drawing.Point(92, 15);
            this.comboBoxScreen.Name = "comboBoxScreen";
            this.comboBoxScreen.Size = new System.Drawing.Size(248, 23);
            this.comboBoxScreen.TabIndex = 0;
            this.comboBoxScreen.TextChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // labelScreen
            // 
            this.labelScreen.Location = new System.Drawing.Point(3, 15);
            this.labelScreen.Name = "labelScreen";
            this.labelScreen.Size = new System.Drawing.Size(88, 20);
            this.labelScreen.Text = "Screen layout";
            // 
            // tabPageAdvanced
            // 
            this.tabPageAdvanced.Controls.Add(this.comboBoxBrokerVersion);
            this.tabPageAdvanced.Controls.Add(this.checkBoxUseIEproxy);
            this.tabPageAdvanced.Controls.Add(this.labelbrokerURL);
            this.tabPageAdvanced.Controls.Add(this.textBoxBrokersURL);
            this.tabPageAdvanced.Controls.Add(this.textBoxProxy);
            this.tabPageAdvanced.Controls.Add(this.labelProxy);
            this.tabPageAdvanced.Controls.Add(this.labelBrokerVersion);
            this.tabPageAdvanced.Location = new System.Drawing.Point(4, 25);
            this.tabPageAdvanced.Name = "tabPageAdvanced";
            this.tabPageAdvanced.Size = new System.Drawing.Size(349, 172);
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
            this.comboBoxBrokerVersion.Location = new System.Drawing.Point(92, 61);
            this.comboBoxBrokerVersion.Name = "comboBoxBrokerVersion";
            this.comboBoxBrokerVersion.Size = new System.Drawing.Size(248, 23);
            this.comboBoxBrokerVersion.TabIndex = 1;
            this.comboBoxBrokerVersion.TextChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // checkBoxUseIEproxy
            // 
            this.checkBoxUseIEproxy.Location = new System.Drawing.Point(92, 119);
            this.checkBoxUseIEproxy.Name = "checkBoxUseIEproxy";
            this.checkBoxUseIEproxy.Size = new System.Drawing.Size(248, 21);
            this.checkBoxUseIEproxy.TabIndex = 3;
            this.checkBoxUseIEproxy.Text = "Use Internet Explorer Proxy";
            this.checkBoxUseIEproxy.CheckStateChanged += new System.EventHandler(this.checkBoxUseIEproxy_CheckStateChanged);
            this.checkBoxUseIEproxy.Click += new System.EventHandler(this.textboxes_changed);
            // 
            // labelbrokerURL
            // 
            this.labelbrokerURL.Location = new System.Drawing.Point(3, 32);
            this.labelbrokerURL.Name = "labelbrokerURL";
            this.labelbrokerURL.Size = new System.Drawing.Size(83, 23);
            this.labelbrokerURL.Text = "Brokers URL";
            this.labelbrokerURL.Visible = false;
            // 
            // textBoxBrokersURL
            // 
            this.textBoxBrokersURL.Location = new System.Drawing.Point(92, 32);
            this.textBoxBrokersURL.Name = "textBoxBrokersURL";
            this.textBoxBrokersURL.Size = new System.Drawing.Size(248, 23);
            this.textBoxBrokersURL.TabIndex = 0;
            this.textBoxBrokersURL.Visible = false;
            // 
            // textBoxProxy
            // 
            this.textBoxProxy.Location = new System.Drawing.Point(92, 90);
            this.textBoxProxy.Name = "textBoxProxy";
            this.textBoxProxy.Size = new System.Drawing.Size(248, 23);
            this.textBoxProxy.TabIndex = 2;
            this.textBoxProxy.TextChanged += new System.EventHandler(this.textboxes_changed);
            // 
            // labelProxy
            // 
            this.labelProxy.Location = new System.Drawing.Point(3, 90);
            this.labelProxy.Name = "labelProxy";
            this.labelProxy.Size = new System.Drawing.Size(83, 23);
            this.labelProxy.Text = "Proxy:Port";
            // 
            // labelBrokerVersion
            // 
            this.labelBrokerVersion.Location = new System.Drawing.Point(3, 61);
            this.labelBrokerVersion.Name = "labelBrokerVersion";
            this.labelBrokerVersion.Size = new System.Drawing.Size(93, 23);
            this.labelBrokerVersion.Text = "Broker Version";
            // 
            // ClientSettingsForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(363, 237);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.tabControlSettings);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ClientSettingsForm";
            this.Text = "Client Settings";
            this.Load += new System.EventHandler(this.ClientSettingsForm_Load);
            this.tabControlSettings.ResumeLayout(false);
            this.tabPageDefault.ResumeLayout(false);
            this.tabSession.ResumeLayout(false);
            this.tabPageAdvanced.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion  Windows Form Designer generated code

        public ClientSettingsForm(VDMclientForm i_VCF)
        {
            // The designer controls must exist before init assigns values to them.
            InitializeComponent();
            VCF = i_VCF;
            // The Text and Checked assignments in init raise change events that enable Apply and
            // mark the form unsaved, so both are undone once init is done.
            init();
            SAVED = true;
            buttonApply.Enabled = false;
        }

        /// <summary>
        /// Copies the stored settings into the controls. Most values come from VCF.LI_Default, but
        /// the proxy-use and session bar flags are read straight from the registry.
        /// </summary>
        private void init()
        {
            textBoxServer.Text = VCF.LI_Default.server;
            textBoxBrokersURL.Text = VCF.LI_Default.brokersURL;
            textBoxUsername.Text = VCF.LI_Default.username;
            textBoxPassword.Text = VCF.LI_Default.password;
            textBoxDomain.Text = VCF.LI_Default.domain;
            textBoxProxy.Text = VCF.LI_Default.proxyAddress;
            // An empty server leaves Secure at its designer default of checked.
            if (textBoxServer.Text.Length > 0)
            {
                if (textBoxServer.Text.IndexOf("https://") == 0)
                {
                    checkBoxSecure.Checked = true;
                }
                else
                {
                    checkBoxSecure.Checked = false;
                }
            }
            // The two oldest entries are shown one step higher than stored: a stored "2.0" shows
            // as "2.1", and any other value, including "1.0", shows as "2.0". writeConfigRegistry
            // maps them back the same way.
            if (VCF.LI_Default.broker_version == "4.6")
                comboBoxBrokerVersion.Text = "4.6";
            else if (VCF.LI_Default.broker_version == "4.5")
                comboBoxBrokerVersion.Text = "4.5";
            else if (VCF.LI_Default.broker_version == "4.0")
                comboBoxBrokerVersion.Text = "4.0";
            else if (VCF.LI_Default.broker_version == "3.1")
                comboBoxBrokerVersion.Text = "3.1";
            else if (VCF.LI_Default.broker_version == "3.0")
                comboBoxBrokerVersion.Text = "3.0";
            else if (VCF.LI_Default.broker_version == "2.0")
                comboBoxBrokerVersion.Text = "2.1";
            else
                comboBoxBrokerVersion.Text = "2.0";

            // Checking this runs checkBoxAutologin_CheckStateChanged, which disables the Logout
            // radio button before the logoff mode is applied further down.
            checkBoxAutologin.Checked = VCF.LI_Default.AutoLogin;

            // The "false" default only applies when the value is missing; a missing key gives
            // null, which the check below allows for.
            String useIEproxy = (String)Registry.GetValue(REGISTRY_CONFIG_ROOT, "useIEproxy", "false");
            if (useIEproxy != null)
                if (useIEproxy == "true")
                    checkBoxUseIEproxy.Checked = true;
            // The session bar checkbox is wired to Click, not CheckedChanged, so setting Checked
            // here does not mark the form as changed.
            String hideRDPbar = (String)Registry.GetValue(REGISTRY_CONFIG_ROOT, "hideRDPbar", "false");
            if (hideRDPbar != null)
                if (hideRDPbar == "true")
                    checkBoxSessionBar.Checked = true;
            // Only 0 to 2 match the three layout items; other values make SelectedIndex throw.
            comboBoxScreen.SelectedIndex = VCF.LI_Default.ScreenMode;
            // Any LogoffMode other than 0, 1 or 2 keeps the designer default, "Back to connection
            // list".
            if (VCF.LI_Default.LogoffMode == 0)
                radioButtonGoConnList.Checked = true;
            else if (VCF.LI_Default.LogoffMode == 1)
                radioButtonLogout.Checked = true;
            else if (VCF.LI_Default.LogoffMode == 2)
                radioButtonExit.Checked = true;
        }

        /// <summary>
        /// Writes all settings to the registry and then copies them into VCF. If a write throws,
        /// the values already written stay in the registry, the rest of VCF is left unchanged, and
        /// false is returned.
        /// </summary>
        private bool writeConfigRegistry()
        {
            // Stays false unless every statement in the try block completes.
            bool rc = false;

            try
            {
                // Proxy is the first write, so if it throws, neither the registry nor VCF has been
                // changed.
                Registry.SetValue(REGISTRY_CONFIG_ROOT, "proxy", textBoxProxy.Text);

                if (comboBoxBrokerVersion.Text == "4.6")
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokerVersion", "4.6");
                    // broker_version is set in the same branch as its registry write, ahead of the
                    // other VCF fields. It therefore keeps its new value even if a later write in
                    // this block throws.
                    VCF.LI_Default.broker_version = "4.6";
                }
                else if (comboBoxBrokerVersion.Text == "4.5")
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokerVersion", "4.5");
                    VCF.LI_Default.broker_version = "4.5";
                }
                else if (comboBoxBrokerVersion.Text == "4.0")
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokerVersion", "4.0");
                    VCF.LI_Default.broker_version = "4.0";
                }
                else if (comboBoxBrokerVersion.Text == "3.1")
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokerVersion", "3.1");
                    VCF.LI_Default.broker_version = "3.1";
                }
                else if (comboBoxBrokerVersion.Text == "3.0")
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokerVersion", "3.0");
                    VCF.LI_Default.broker_version = "3.0";
                }
                else if (comboBoxBrokerVersion.Text == "2.1")
                {
                    // Choosing "2.1" stores "2.0", and any text not in this chain, including
                    // "2.0", stores "1.0".
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokerVersion", "2.0");
                    VCF.LI_Default.broker_version = "2.0";
                }
                else
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokerVersion", "1.0");
                    VCF.LI_Default.broker_version = "1.0";
                }

                // Server and brokersURL are stored exactly as typed, including whatever scheme
                // prefix the box holds.
                Registry.SetValue(REGISTRY_CONFIG_ROOT, "server", textBoxServer.Text);
                Registry.SetValue(REGISTRY_CONFIG_ROOT, "brokersURL", textBoxBrokersURL.Text);

                Registry.SetValue(REGISTRY_CONFIG_ROOT, "username", textBoxUsername.Text);
                // Only the registry copy of the password is encrypted; LI_Default.password gets
                // the plain text below.
                Registry.SetValue(REGISTRY_CONFIG_ROOT, "password", VCF.EncryptString(textBoxPassword.Text));
                Registry.SetValue(REGISTRY_CONFIG_ROOT, "domain", textBoxDomain.Text);
                // The registry gets the text "true" or "false", while LI_Default.AutoLogin takes
                // the bool only at the end of the block.
                if (checkBoxAutologin.Checked)
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "autologin", "true");
                else
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "autologin", "false");

                if (checkBoxSessionBar.Checked)
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "hideRDPbar", "true");
                    // VCF keeps this flag as the same "true" or "false" string that init compares
                    // registry values against.
                    VCF.hideRDPbar = "true";
                }
                else
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "hideRDPbar", "false");
                    VCF.hideRDPbar = "false";
                }

                // The proxy text is written to the registry whatever the checkbox state, but
                // LI_Default.proxyAddress takes it only when the IE proxy is not used.
                if (checkBoxUseIEproxy.Checked)
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "useIEproxy", "true");
                    VCF.LI_Default.proxyAddress = "";
                }
                else
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "useIEproxy", "false");
                    VCF.LI_Default.proxyAddress = textBoxProxy.Text;
                }
                // If none of the three radio buttons is checked, neither LogoffMode in the
                // registry nor in VCF is changed.
                if (radioButtonGoConnList.Checked)
                {
                    // LogoffMode is stored as a digit string in the registry but as an int in
                    // LI_Default, with the same 0, 1, 2 mapping that init reads back.
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "LogoffMode", "0");
                    VCF.LI_Default.LogoffMode = 0;
                }
                else if (radioButtonLogout.Checked)
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "LogoffMode", "1");
                    VCF.LI_Default.LogoffMode = 1;
                }
                else if (radioButtonExit.Checked)
                {
                    Registry.SetValue(REGISTRY_CONFIG_ROOT, "LogoffMode", "2");
                    VCF.LI_Default.LogoffMode = 2;
                }

                // Stores the item index as text, "0" to "2" for the three layout items. If typed
                // text matches no item, SelectedIndex is -1, so "-1" is written and copied into
                // ScreenMode.
                Registry.SetValue(REGISTRY_CONFIG_ROOT, "ScreenMode", comboBoxScreen.SelectedIndex.ToString());
                VCF.LI_Default.ScreenMode = comboBoxScreen.SelectedIndex;
                // These fields have no branches of their own and are copied together only after
                // every registry write has succeeded.
                VCF.LI_Default.server = textBoxServer.Text;
                VCF.LI_Default.brokersURL = textBoxBrokersURL.Text;
                VCF.LI_Default.username = textBoxUsername.Text;
                VCF.LI_Default.password = textBoxPassword.Text;
                VCF.LI_Default.domain = textBoxDomain.Text;
                VCF.LI_Default.AutoLogin = checkBoxAutologin.Checked;
                // SAVED is set before CleanLoginScreen. If that call throws, the catch resets
                // SAVED to false and the method returns false, even though every value was already
                // written.
                SAVED = true;
                VCF.CleanLoginScreen();
                rc = true;
            }
            catch (Exception)
            {
                // The exception itself is discarded; the user sees only this fixed message.
                MessageBox.Show("Cannot save configuration to registry!", "Error!");
                SAVED = false;
            }

            return rc;
        }

        private void buttonApply_Click(object sender, System.EventArgs e)
        {
            // With nothing changed since the last save, Apply writes nothing.
            if (SAVED == false)
            {
                // If configuration is saved, disable apply button.
                if (writeConfigRegistry() == true)
                    buttonApply.Enabled = false;
            }
        }

        /// <summary>
        /// Closes without writing. Values already saved by Apply stay saved, and later edits are
        /// dropped.
        /// </summary>
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }

        private void buttonOK_Click(object sender, System.EventArgs e)
        {
            if (SAVED == false)
            {
                // The form closes even if the save fails; writeConfigRegistry has already shown
                // the error.
                writeConfigRegistry();   // Save only when there are changes.
            }
            // Close runs whether the save succeeded or not and whether anything was changed.
            this.Close();
        }

        /// <summary>
        /// Shared change handler for all edit controls: marks the settings unsaved and enables
        /// Apply.
        /// </summary>
        private void textboxes_changed(object sender, System.EventArgs e)
        {
            SAVED = false;
            buttonApply.Enabled = true;
        }

        /// <summary>
        /// Positioning is delegated to VCF.CenterForm when the form loads.
        /// </summary>
        private void ClientSettingsForm_Load(object sender, System.EventArgs e)
        {
            this.VCF.CenterForm(this);
        }

        /// <summary>
        /// This handler only enables or disables the proxy box. Marking the form changed is left to
        /// the separate Click handler on this checkbox, so init's Checked assignment disables the
        /// box without flagging an edit.
        /// </summary>
        private void checkBoxUseIEproxy_CheckStateChanged(object sender, System.EventArgs e)
        {
            if (checkBoxUseIEproxy.Checked)
                textBoxProxy.Enabled = false;
            else
                textBoxProxy.Enabled = true;
        }

        private void checkBoxSecure_CheckStateChanged(object sender, System.EventArgs e)
        {
            String tmpstr = textBoxServer.Text;
            if (textBoxServer.Text.Length > 0)
            {
                try
                {
                    tmpstr = textBoxServer.Text.Replace("https://", "");
                    tmpstr = tmpstr.Replace("http://", "");
                }
                catch { } //  ignore exception
                if (checkBoxSecure.Checked)
                    textBoxServer.Text = "https://" + tmpstr;
                else
                    textBoxServer.Text = "http://" + tmpstr;
            }
        }

        private void textBoxServer_LostFocus(object sender, System.EventArgs e)
        {
            if (textBoxServer.Text.Length == 0)
                return;
            if (checkBoxSecure.Checked)
            {
                if (textBoxServer.Text.IndexOf("https://") == 0)
                    return;
                try
                {
                    String tmpstr = textBoxServer.Text.Replace("http://", "");
                    textBoxServer.Text = "https://" + tmpstr;
                }
                catch { }
            }
            else
            {
                if (textBoxServer.Text.IndexOf("http://") == 0)
                    return;
                try
                {
                    String tmpstr = textBoxServer.Text.Replace("https://", "");
                    textBoxServer.Text = "http://" + tmpstr;
                }
                catch { }
            }

        }

        /// <summary>
        /// Raises the change handler itself, because this checkbox has no other change handler.
        /// With auto login on, the Logout choice is disabled, and if it was selected the choice
        /// moves to the connection list.
        /// </summary>
        private void checkBoxAutologin_CheckStateChanged(object sender, EventArgs e)
        {
            this.textboxes_changed(sender,e);
            if (checkBoxAutologin.Checked)
            {
                radioButtonLogout.Enabled = false;
                // Checking GoConnList raises textboxes_changed again through its own
                // CheckedChanged handler, which is harmless because that handler only sets the
                // same flags.
                if (radioButtonLogout.Checked)
                    radioButtonGoConnList.Checked = true;
            }
            else
                radioButtonLogout.Enabled = true;
        }

    }
};
