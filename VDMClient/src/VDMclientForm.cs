/*
 * Runs a step-by-step login to a remote desktop broker: it loads default settings from the
 * registry or from a key=value file, takes a server address, and exchanges XML requests with the
 * broker until the user reaches a desktop list. Each step builds an XML request and disables the
 * form. A worker thread then sends the request through XCL.resolve while doPbar copies XCL's
 * progress into the progress window, and Invoke brings the response back to the UI thread. A
 * process_ method reads the response and picks the next panel: password, passcode or disclaimer.
 * LI_Default holds the loaded settings and LI_Active the current attempt. The text of buttonNext,
 * "Next >" or "Login", marks which stage a click runs, and locked makes the form run the first
 * step by itself.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using System.Xml;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace VDMClient
{
    public class VDMclientForm : Form
    {
        public const string CONFIG_FILE_PATH = "loginconfig.xml";
		/// <summary>
		/// Registry key that initDefaultFromRegistry reads when it is given no path; missing values
		/// are written back there with their defaults.
		/// </summary>
		public const string REGISTRY_CONFIG_ROOT = @"HKEY_LOCAL_MACHINE\Software\IXVEVO\WBT\VDMClient";
        //-------------------------------------------------------
        private System.Windows.Forms.Label labelServer;
        private System.Windows.Forms.TextBox textBoxServer;
        private System.Windows.Forms.Panel panelDisclaimer;
        private System.Windows.Forms.TextBox textBoxDisclaimer;
        private System.Windows.Forms.CheckBox checkBoxAcceptDisc;
        private System.Windows.Forms.Button buttonNext;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.CheckBox checkBoxSecure;
        private System.Windows.Forms.Panel panelUserLogin;
        private System.Windows.Forms.ComboBox comboBoxDomains;
        private System.Windows.Forms.Label labelDomain;
        private System.Windows.Forms.TextBox textBoxPass;
        private System.Windows.Forms.Label labelPass;
        private System.Windows.Forms.TextBox textBoxUser;
        private System.Windows.Forms.Label labelUser;
        private System.Windows.Forms.Panel panelPINLogin;
        private System.Windows.Forms.TextBox textBoxVerifyPIN;
        private System.Windows.Forms.TextBox textBoxNewPIN;
        private System.Windows.Forms.Label labelNewPIN;
        private System.Windows.Forms.TextBox textBoxPIN;
        private System.Windows.Forms.Label labelPIN;
        private System.Windows.Forms.Label labelVerifyPIN;
        private System.Windows.Forms.Label labelRequireNewPIN;
        
        private System.Windows.Forms.Button buttonSettings;
        private System.Windows.Forms.Button buttonBack;
        private System.Windows.Forms.TextBox textBoxPinUser;
        private System.Windows.Forms.Label labelUsername;
        private System.Windows.Forms.PictureBox pictureBoxBanner;
        private System.Windows.Forms.Label labelCopyRight;
        //-------------------------------------------------------
        public LoginInfo LI_Default;
        /// <summary>
        /// Server and credentials for the attempt in progress. doNext and doLogin rebuild the
        /// server from the text box each time, so a request never goes to a stale address;
        /// LoginWithNewPass reads the username and password back from here.
        /// </summary>
        public LoginInfo LI_Active;
        /// <summary>
        /// Sends each request through resolve and exposes progress and progress_msg, which doPbar
        /// polls while a request is running.
        /// </summary>
        public XMLclient XCL;
        /// <summary>
        /// Overwritten by the RDP add-on's AppVersion during init; a null there means the add-on is
        /// missing, and the application exits.
        /// </summary>
        public string RDPVersion;
        /// <summary>
        /// Kept as the raw text from the registry or file ("false" by default), with no parsing in
        /// this form.
        /// </summary>
        public string hideRDPbar;
        /// <summary>
        /// Shared stop flag between a request's worker thread and its doPbar poller: the worker
        /// sets it true before starting the poller and false once resolve returns or throws, which
        /// ends the poller's loop.
        /// </summary>
        private bool pbar_th_running;
        /// <summary>
        /// Progress window created once and reused: it is shown before every request and hidden on
        /// the UI thread once that request ends.
        /// </summary>
        private ProgressForm PF;
        /// <summary>
        /// Desktops parsed from the last successful password login; public, and filled just before
        /// the connection list form is created with this form.
        /// </summary>
        public ArrayList ConnList;
        public string TempResponse;
        /// <summary>
        /// True when the server settings are fixed by a command-line argument or because the
        /// current user is not the administrator; it hides Settings, keeps Back hidden and makes
        /// the first step run by itself.
        /// </summary>
        private bool locked;

        /// <summary>
        /// Disposes the designer's component container along with the form; VDMclientForm_Closing
        /// calls Dispose directly as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ( disposing && ( components != null ) )
            {
                components.Dispose();
            }
            base.Dispose( disposing );
        }

        #region Windows Form Designer generated code
        
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VDMclientForm));
            this.labelServer = new System.Windows.Forms.Label();
            this.textBoxServer = new System.Windows.Forms.TextBox();
            this.panelDisclaimer = new System.Windows.Forms.Panel();
            this.checkBoxAcceptDisc = new System.Windows.Forms.CheckBox();
            this.textBoxDisclaimer = new System.Windows.Forms.TextBox();
            this.buttonNext = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.checkBoxSecure = new System.Windows.Forms.CheckBox();
            this.panelUserLogin = new System.Windows.Forms.Panel();
            this.comboBoxDomains = new System.Windows.Forms.ComboBox();
            this.labelDomain = new System.Windows.Forms.Label();
            this.textBoxPass = new System.Windows.Forms.TextBox();
            this.labelPass = new System.Windows.Forms.Label();
            this.textBoxUser = new System.Windows.Forms.TextBox();
            this.labelUser = new System.Windows.Forms.Label();
            this.panelPINLogin = new System.Windows.Forms.Panel();
            this.textBoxPinUser = new System.Windows.Forms.TextBox();
            this.labelUsername = new System.Windows.Forms.Label();
            this.textBoxVerifyPIN = new System.Windows.Forms.TextBox();
            this.textBoxNewPIN = new System.Windows.Forms.TextBox();
            this.labelNewPIN = new System.Windows.Forms.Label();
            this.textBoxPIN = new System.Windows.Forms.TextBox();
            this.labelPIN = new System.Windows.Forms.Label();
            this.labelVerifyPIN = new System.Windows.Forms.Label();
            this.labelRequireNewPIN = new System.Windows.Forms.Label();
            this.buttonSettings = new System.Windows.Forms.Button();
            this.buttonBack = new System.Windows.Forms.Button();
            this.pictureBoxBanner = new System.Windows.Forms.PictureBox();
            this.labelCopyRight = new System.Windows.Forms.Label();
            this.panelDisclaimer.SuspendLayout();
            this.panelUserLogin.SuspendLayout();
            this.panelPINLogin.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelServer
            // 
            this.labelServer.Location = new System.Drawing.Point(15, 70);
            this.labelServer.Name = "labelServer";
            this.labelServer.Size = new System.Drawing.Size(116, 23);
            this.labelServer.Text = "Connection Server";
            // 
            // textBoxServer
            // 
            this.textBoxServer.Location = new System.Drawing.Point(132, 70);
            this.textBoxServer.Name = "textBoxServer";
            this.textBoxServer.Size = new System.Drawing.Size(250, 23);
            this.textBoxServer.TabIndex = 0;
            this.textBoxServer.TextChanged += new System.EventHandler(this.textBoxServer_TextChanged);
            this.textBoxServer.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxServer_KeyDown);
            this.textBoxServer.LostFocus += new System.EventHandler(this.textBoxServer_LostFocus);
            // 
            // panelDisclaimer
            // 
            this.panelDisclaimer.Controls.Add(this.checkBoxAcceptDisc);
            this.panelDisclaimer.Controls.Add(this.textBoxDisclaimer);
            this.panelDisclaimer.Location = new System.Drawing.Point(18, 120);
            this.panelDisclaimer.Name = "panelDisclaimer";
            this.panelDisclaimer.Size = new System.Drawing.Size(363, 166);
            this.panelDisclaimer.Visible = false;
            // 
            // checkBoxAcceptDisc
            // 
            this.checkBoxAcceptDisc.Location = new System.Drawing.Point(148, 139);
            this.checkBoxAcceptDisc.Name = "checkBoxAcceptDisc";
            this.checkBoxAcceptDisc.Size = new System.Drawing.Size(67, 20);
            this.checkBoxAcceptDisc.TabIndex = 1;
            this.checkBoxAcceptDisc.Text = "Agree";
            // 
            // textBoxDisclaimer
            // 
            this.textBoxDisclaimer.Location = new System.Drawing.Point(3, 0);
            this.textBoxDisclaimer.MaxLength = 999999;
            this.textBoxDisclaimer.Multiline = true;
            this.textBoxDisclaimer.Name = "textBoxDisclaimer";
            this.textBoxDisclaimer.ReadOnly = true;
            this.textBoxDisclaimer.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxDisclaimer.Size = new System.Drawing.Size(357, 133);
            this.textBoxDisclaimer.TabIndex = 0;
            this.textBoxDisclaimer.Text = "[Disclaimer]";
            // 
            // buttonNext
            // 
            this.buttonNext.Enabled = false;
            this.buttonNext.Location = new System.Drawing.Point(309, 293);
            this.buttonNext.Name = "buttonNext";
            this.buttonNext.Size = new System.Drawing.Size(72, 27);
            this.buttonNext.TabIndex = 2;
            this.buttonNext.Text = "Next >";
            this.buttonNext.Click += new System.EventHandler(this.buttonNext_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Location = new System.Drawing.Point(18, 293);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(72, 27);
            this.buttonCancel.TabIndex = 5;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // checkBoxSecure
            // 
            this.checkBoxSecure.Checked = true;
            this.checkBoxSecure.CheckState = System.Windows.Forms.CheckState.Checked;
            this.checkBoxSecure.Location = new System.Drawing.Point(132, 94);
            this.checkBoxSecure.Name = "checkBoxSecure";
            this.checkBoxSecure.Size = new System.Drawing.Size(249, 20);
            this.checkBoxSecure.TabIndex = 1;
            this.checkBoxSecure.Text = "Secure/https";
            this.checkBoxSecure.Click += new System.EventHandler(this.checkBoxSecure_Click);
            // 
            // panelUserLogin
            // 
            this.panelUserLogin.Controls.Add(this.comboBoxDomains);
            this.panelUserLogin.Controls.Add(this.labelDomain);
            this.panelUserLogin.Controls.Add(this.textBoxPass);
            this.panelUserLogin.Controls.Add(this.labelPass);
            this.panelUserLogin.Controls.Add(this.textBoxUser);
            this.panelUserLogin.Controls.Add(this.labelUser);
            this.panelUserLogin.Location = new System.Drawing.Point(18, 120);
            this.panelUserLogin.Name = "panelUserLogin";
            this.panelUserLogin.Size = new System.Drawing.Size(363, 166);
            this.panelUserLogin.Visible = false;
            // 
            // comboBoxDomains
            // 
            this.comboBoxDomains.Location = new System.Drawing.Point(98, 92);
            this.comboBoxDomains.Name = "comboBoxDomains";
            this.comboBoxDomains.Size = new System.Drawing.Size(248, 23);
            this.comboBoxDomains.TabIndex = 2;
            // 
            // labelDomain
            // 
            this.labelDomain.Location = new System.Drawing.Point(13, 92);
            this.labelDomain.Name = "labelDomain";
            this.labelDomain.Size = new System.Drawing.Size(79, 23);
            this.labelDomain.Text = "Domain";
            // 
            // textBoxPass
            // 
            this.textBoxPass.Location = new System.Drawing.Point(98, 63);
            this.textBoxPass.Name = "textBoxPass";
            this.textBoxPass.PasswordChar = '*';
            this.textBoxPass.Size = new System.Drawing.Size(248, 23);
            this.textBoxPass.TabIndex = 1;
            this.textBoxPass.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxPass_KeyDown);
            // 
            // labelPass
            // 
            this.labelPass.Location = new System.Drawing.Point(13, 63);
            this.labelPass.Name = "labelPass";
            this.labelPass.Size = new System.Drawing.Size(79, 23);
            this.labelPass.Text = "Password";
            // 
            // textBoxUser
            // 
            this.textBoxUser.Location = new System.Drawing.Point(98, 34);
            this.textBoxUser.Name = "textBoxUser";
            this.textBoxUser.Size = new System.Drawing.Size(248, 23);
            this.textBoxUser.TabIndex = 0;
            // 
            // labelUser
            // 
            this.labelUser.Location = new System.Drawing.Point(13, 34);
            this.labelUser.Name = "labelUser";
            this.labelUser.Size = new System.Drawing.Size(79, 23);
            this.labelUser.Text = "Username";
            // 
            // panelPINLogin
            // 
            this.panelPINLogin.Controls.Add(this.textBoxPinUser);
            this.panelPINLogin.Controls.Add(this.labelUsername);
            this.panelPINLogin.Controls.Add(this.textBoxVerifyPIN);
            this.panelPINLogin.Controls.Add(this.textBoxNewPIN);
            this.panelPINLogin.Controls.Add(this.labelNewPIN);
            this.panelPINLogin.Controls.Add(this.textBoxPIN);
            this.panelPINLogin.Controls.Add(this.labelPIN);
            this.panelPINLogin.Controls.Add(this.labelVerifyPIN);
            this.panelPINLogin.Controls.Add(this.labelRequireNewPIN);
            this.panelPINLogin.Location = new System.Drawing.Point(18, 120);
            this.panelPINLogin.Name = "panelPINLogin";
            this.panelPINLogin.Size = new System.Drawing.Size(363, 166);
            this.panelPINLogin.Visible = false;
            // 
            // textBoxPinUser
            // 
            this.textBoxPinUser.Location = new System.Drawing.Point(114, 13);
            this.textBoxPinUser.Name = "textBoxPinUser";
            this.textBoxPinUser.PasswordChar = '*';
            this.textBoxPinUser.Size = new System.Drawing.Size(232, 23);
            this.textBoxPinUser.TabIndex = 0;
            // 
            // labelUsername
            // 
            this.labelUsername.Location = new System.Drawing.Point(13, 13);
            this.labelUsername.Name = "labelUsername";
            this.labelUsername.Size = new System.Drawing.Size(101, 23);
            this.labelUsername.Text = "Username";
            // 
            // textBoxVerifyPIN
            // 
            this.textBoxVerifyPIN.Location = new System.Drawing.Point(114, 123);
            this.textBoxVerifyPIN.Name = "textBoxVerifyPIN";
            this.textBoxVerifyPIN.PasswordChar = '*';
            this.textBoxVerifyPIN.Size = new System.Drawing.Size(232, 23);
            this.textBoxVerifyPIN.TabIndex = 3;
            this.textBoxVerifyPIN.Visible = false;
            // 
            // textBoxNewPIN
            // 
            this.textBoxNewPIN.Location = new System.Drawing.Point(114, 98);
            this.textBoxNewPIN.Name = "textBoxNewPIN";
            this.textBoxNewPIN.PasswordChar = '*';
            this.textBoxNewPIN.Size = new System.Drawing.Size(232, 23);
            this.textBoxNewPIN.TabIndex = 2;
            this.textBoxNewPIN.Visible = false;
            // 
            // labelNewPIN
            // 
            this.labelNewPIN.Location = new System.Drawing.Point(13, 98);
            this.labelNewPIN.Name = "labelNewPIN";
            this.labelNewPIN.Size = new System.Drawing.Size(101, 23);
            this.labelNewPIN.Text = "New Passcode";
            this.labelNewPIN.Visible = false;
            // 
            // textBoxPIN
            // 
            this.textBoxPIN.Location = new System.Drawing.Point(114, 38);
            this.textBoxPIN.Name = "textBoxPIN";
            this.textBoxPIN.PasswordChar = '*';
            this.textBoxPIN.Size = new System.Drawing.Size(232, 23);
            this.textBoxPIN.TabIndex = 1;
            // 
            // labelPIN
            // 
            this.labelPIN.Location = new System.Drawing.Point(13, 38);
            this.labelPIN.Name = "labelPIN";
            this.labelPIN.Size = new System.Drawing.Size(101, 23);
            this.labelPIN.Text = "Passcode";
            // 
            // labelVerifyPIN
            // 
            this.labelVerifyPIN.Location = new System.Drawing.Point(13, 123);
            this.labelVerifyPIN.Name = "labelVerifyPIN";
            this.labelVerifyPIN.Size = new System.Drawing.Size(101, 23);
            this.labelVerifyPIN.Text = "Verify Passcode";
            this.labelVerifyPIN.Visible = false;
            // 
            // labelRequireNewPIN
            // 
            this.labelRequireNewPIN.Font = new System.Drawing.Font("Tahoma", 10F, System.Drawing.FontStyle.Bold);
            this.labelRequireNewPIN.Location = new System.Drawing.Point(13, 73);
            this.labelRequireNewPIN.Name = "labelRequireNewPIN";
            this.labelRequireNewPIN.Size = new System.Drawing.Size(333, 19);
            this.labelRequireNewPIN.Text = "New Passcode is required!";
            this.labelRequireNewPIN.Visible = false;
            // 
            // buttonSettings
            // 
            this.buttonSettings.Location = new System.Drawing.Point(96, 293);
            this.buttonSettings.Name = "buttonSettings";
            this.buttonSettings.Size = new System.Drawing.Size(72, 27);
            this.buttonSettings.TabIndex = 4;
            this.buttonSettings.Text = "Settings";
            this.buttonSettings.Click += new System.EventHandler(this.buttonSettings_Click);
            // 
            // buttonBack
            // 
            this.buttonBack.Location = new System.Drawing.Point(231, 293);
            this.buttonBack.Name = "buttonBack";
            this.buttonBack.Size = new System.Drawing.Size(72, 27);
            this.buttonBack.TabIndex = 3;
            this.buttonBack.Text = "< Back";
            this.buttonBack.Visible = false;
            this.buttonBack.Click += new System.EventHandler(this.buttonBack_Click);
            // 
            // pictureBoxBanner
            // 
            this.pictureBoxBanner.Image = ((System.Drawing.Image)(resources.GetObject("pictureBoxBanner.Image")));
            this.pictureBoxBanner.Location = new System.Drawing.Point(0, 0);
            this.pictureBoxBanner.Name = "pictureBoxBanner";
            this.pictureBoxBanner.Size = new System.Drawing.Size(398, 58);
            // 
            // labelCopyRight
            // 
            this.labelCopyRight.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular);
            this.labelCopyRight.Location = new System.Drawing.Point(19, 324);
            this.labelCopyRight.Name = "labelCopyRight";
            this.labelCopyRight.Size = new System.Drawing.Size(363, 12);
            this.labelCopyRight.Text = "Copyright © 2008-2010. Northwind Systems Ltd.";
            this.labelCopyRight.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            // 
            // VDMclientForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(398, 337);
            this.Controls.Add(this.labelCopyRight);
            this.Controls.Add(this.pictureBoxBanner);
            this.Controls.Add(this.buttonBack);
            this.Controls.Add(this.buttonSettings);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonNext);
            this.Controls.Add(this.textBoxServer);
            this.Controls.Add(this.labelServer);
            this.Controls.Add(this.checkBoxSecure);
            this.Controls.Add(this.panelUserLogin);
            this.Controls.Add(this.panelDisclaimer);
            this.Controls.Add(this.panelPINLogin);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "VDMclientForm";
            this.Text = "View Client";
            this.Load += new System.EventHandler(this.VDMclientForm_Load);
            this.Shown += new System.EventHandler(this.VDMclientForm_Shown);
            this.EnabledChanged += new System.EventHandler(this.VDMclientForm_EnabledChanged);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.VDMclientForm_Closing);
            this.panelDisclaimer.ResumeLayout(false);
            this.panelUserLogin.ResumeLayout(false);
            this.panelPINLogin.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
        
        /// <summary>
        /// Three start-up modes by argument count: one argument names a registry key whose settings
        /// subkey is read, "-f &lt;path&gt;" reads a settings file, and any other count reads the
        /// default registry root. Fields are initialised before any init call, because those calls
        /// write LI_Default, hideRDPbar and RDPVersion.
        /// </summary>
        public VDMclientForm(string[] args)
        {
            InitializeComponent();
            LI_Active = new LoginInfo();
            LI_Default = new LoginInfo();
            XCL = new XMLclient();
            pbar_th_running = false;
            PF = new ProgressForm();
            ConnList = new ArrayList();
            locked = false;
            RDPVersion = "6.0";
            hideRDPbar = "false";
            TempResponse = "";
            // Example: args {"HKEY_LOCAL_MACHINE\Software\X"} reads
            // "HKEY_LOCAL_MACHINE\Software\X\settings" and locks the server fields.
            if (args.Length == 1)
            {
                initDefaultFromRegistry( args[0] + "\\settings" );
                buttonSettings.Visible = false;
                textBoxServer.Enabled = false;
                checkBoxSecure.Enabled = false;
                locked = true;
            }
            else if (args.Length == 2)
            {
                // The flag is matched without regard to case, so "-F" also works; two arguments
                // with any other first value load nothing and leave the form unlocked.
                if (args[0].ToLower() == "-f")
                {
                    initDefaultFromFile(args[1]); 
                    buttonSettings.Visible = false;
                    textBoxServer.Enabled = false;
                    checkBoxSecure.Enabled = false;
                    locked = true;
                }
            }
            else
            {
                // No arguments, or three or more: the default registry root is read, and the form
                // stays editable only for the administrator account.
                initDefaultFromRegistry( null );
                // GetValue returns null when the key is missing and "" when only the value is
                // missing; both count as a non-administrator below.
                string current_user = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\IXVEVO\\WBT\\USERS", "Current", "");
                // The comparison ignores case, so "Administrator" also unlocks the Settings
                // button.
                if (current_user == null || current_user.ToLower() != "administrator")
                {
                    buttonSettings.Visible = false;
                    locked = true;
                }
            }
        }
        /// <summary>
        /// Reversible character scramble: each char is multiplied by a seed that starts at 2 and
        /// grows by one per char. Example: "AB" becomes the chars 65*2=130 and 66*3=198.
        /// DecryptString undoes it, and initDefaultFromRegistry applies it to the stored password.
        /// </summary>
        public string EncryptString(string plainText)
        {
            char[] chars = plainText.ToCharArray();
            // The seed starts at 2 rather than 1 so that even the first char is changed;
            // DecryptString must use the same start value and step.
            int seed = 2;
            string result = String.Empty;
            foreach(char a_char in chars)
            {
                // A product that one char can't hold (past 16 bits, or a surrogate) is written as
                // the code point 0x100000 + a_char instead, a surrogate pair.
                int encrypt = a_char * seed;
                if (encrypt > 0xFFFF || char.IsSurrogate((char)encrypt))
                    result = result + char.ConvertFromUtf32(0x100000 + a_char);
                else
                    result = result + char.ToString((char)encrypt);
                // The seed advances once per source char, including chars written as a surrogate
                // pair, which keeps it in step with DecryptString.
                seed++;
            }
            return result;
        }
        /// <summary>
        /// Reverses EncryptString by dividing each char by the same growing seed. Example: chars
        /// 130 and 198 give 130/2=65 'A' and 198/3=66 'B'. Text that was never scrambled decodes to
        /// other chars and does not throw.
        /// </summary>
        public string DecryptString(string encryptedText)
        {
            char[] chars = encryptedText.ToCharArray();
            int seed = 2;
            string result = String.Empty;
            for (int n = 0; n < chars.Length; n++)
            {
                // Integer division; for a plain char the product was an exact multiple of the
                // seed, so nothing is lost.
                char decrypt = (char)(chars[n] / seed);
                // A surrogate pair at or above 0x100000 marks a char that EncryptString could not
                // multiply. The char is that code point minus 0x100000, and n++ skips the pair's
                // second unit, so the seed still advances only once.
                if (char.IsSurrogatePair(encryptedText, n) && char.ConvertToUtf32(encryptedText, n) >= 0x100000)
                    decrypt = (char)(char.ConvertToUtf32(encryptedText, n++) - 0x100000);
                result = result + char.ToString(decrypt);
                seed++;
            }
            return result;
        }
        
        /// <summary>
        /// Reads one key=value setting per line into LI_Default, then copies the values into the
        /// form the same way the registry loader does. The password is used as written here, with
        /// no DecryptString step. A missing file or any exception only shows a warning, and the
        /// defaults stay as they were.
        /// </summary>
        private void initDefaultFromFile(string file_path)
        {
            try
            {
                if ( System.IO.File.Exists( file_path ) )             //read settings from file
                {
                    System.IO.StreamReader file = new System.IO.StreamReader( file_path, true );
                    string line = null;
                    while( (line = file.ReadLine()) != null )
                    {
                        // Split on every '=', so only the text between the first and second '='
                        // becomes the value; for "a=b=c" the value is "b".
                        string[] line_part = line.Split( new char[] { '=' } );
                        // Keys are matched without regard to case and values are kept as written;
                        // unknown keys are ignored, and a key that repeats is set by its last
                        // line.
                        if ( line_part[0].ToLower() == "server" && line_part.Length > 1)
                        {
                            LI_Default.server = line_part[1];
                        }
                        if ( line_part[0].ToLower() == "brokerversion" && line_part.Length > 1)
                        {
                            LI_Default.broker_version = line_part[1];
                        }
                        if ( line_part[0].ToLower() == "brokersurl" && line_part.Length > 1)
                        {
                            LI_Default.brokersURL = line_part[1];
                        }
                        if ( line_part[0].ToLower() == "username" && line_part.Length > 1)
                        {
                            LI_Default.username = line_part[1];
                        }
                        if ( line_part[0].ToLower() == "password" && line_part.Length > 1)
                        {
                            LI_Default.password = line_part[1];
                        }
                        if ( line_part[0].ToLower() == "domain" && line_part.Length > 1)
                        {
                            LI_Default.domain = line_part[1];
                        }
                        if ( line_part[0].ToLower() == "autologin" && line_part.Length > 1)
                        {
                            // Only "true", in any case, turns auto-login on; any other value turns
                            // it off.
                            if (line_part[1].ToLower() == "true")
                                LI_Default.AutoLogin = true;
                            else
                                LI_Default.AutoLogin = false;
                        }
                        if ( line_part[0].ToLower() == "hiderdpbar" && line_part.Length > 1)
                        {
                            hideRDPbar = line_part[1];
                        }
                        if ( line_part[0].ToLower() == "logoffmode" && line_part.Length > 1)
                        {
                            // TryParse writes 0 when the text is not a number, so a bad value
                            // becomes mode 0.
                            int.TryParse( line_part[1], out LI_Default.LogoffMode );
                        }
                        if ( line_part[0].ToLower() == "screenmode" && line_part.Length > 1)
                        {
                            int.TryParse( line_part[1], out LI_Default.ScreenMode );
                        }
                        if (line_part[0].ToLower() == "proxy" && line_part.Length > 1)
                        {
                            LI_Default.proxyAddress = line_part[1];
                        }
                    }
                    file.Close();
                    // The broker path is appended straight after the server, so it must start with
                    // '/'; "broker/xml" becomes "/broker/xml".
                    if ( LI_Default.brokersURL.IndexOf( "/" ) != 0 )
                        LI_Default.brokersURL = "/" + LI_Default.brokersURL;
                    textBoxServer.Text = LI_Default.server;
                    textBoxUser.Text = (LI_Default.username);
                    textBoxPass.Text = (LI_Default.password);
                    comboBoxDomains.Items.Add( LI_Default.domain );
                    comboBoxDomains.Text = LI_Default.domain;
                    if (textBoxServer.Text.Length > 0)
                    {
                        if( textBoxServer.Text.IndexOf( "https://" ) == 0 )
                        {
                            checkBoxSecure.Checked = true;
                        }
                        else
                        {
                            checkBoxSecure.Checked = false;
                        }
                    }
                    // RDP add-on check: a missing key or value returns null, which shows an error
                    // and asks the application to exit.
                    if ( (RDPVersion = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Apps\\AddOn RDP", "AppVersion", null )) == null )
                    {
                        MessageBox.Show( "Please install RDP first and restart VDM Client.","Error: RDP not installed" );
                        Application.Exit();
                    }
                }
                else
                    MessageBox.Show( "Error: The file: \"" + file_path + "\" doesn't exist", "Error - Opening file", MessageBoxButtons.OK, MessageBoxIcon.Warning , MessageBoxDefaultButton.Button1);
            }
            catch
            {
                MessageBox.Show( "Error: Cannot open file: \"" + file_path + "\"", "Error - Opening file", MessageBoxButtons.OK, MessageBoxIcon.Warning , MessageBoxDefaultButton.Button1);
            }
            
        }
        /// <summary>
        /// Loads LI_Default from a registry key, by default REGISTRY_CONFIG_ROOT. A value whose key
        /// is missing (GetValue null) is written back with its default, which also creates the key.
        /// A non-string value makes a cast throw, and the outer catch then silently skips every
        /// setting after it.
        /// </summary>
        private void initDefaultFromRegistry(string RegConfigPath)
        {
            try
            {
                // A null path means the constructor was called with no usable arguments, so the
                // default root is read.
                if (RegConfigPath == null)
                {
                    RegConfigPath = REGISTRY_CONFIG_ROOT;
                }
                // The first read and write here creates the key when it is missing, so the later
                // reads, including the ToString on hideRDPbar, find an existing key.
                if ((LI_Default.proxyAddress = (string)Registry.GetValue( RegConfigPath, "proxy", "" ) ) == null)
                {
                    Registry.SetValue( RegConfigPath, "proxy", "" );
                    LI_Default.proxyAddress = "";
                }
								//------------------------------
								string useIEproxy = (string)Registry.GetValue(RegConfigPath, "useIEproxy", "false");
								// useIEproxy is only read here, never written back; "true" (exact
								// case) clears any proxy set above.
								if (useIEproxy != null)
								{
									if (useIEproxy == "true")
		                   LI_Default.proxyAddress = "";    // no proxy of its own: requests take the system's (IE) proxy
								}
								//------------------------------
								if ((LI_Default.broker_version = (string)Registry.GetValue(RegConfigPath, "brokerVersion", "4.6" )) == null)
                {
                    Registry.SetValue(RegConfigPath, "brokerVersion", "4.6");
                    LI_Default.broker_version = "4.6";
                }
                if ((LI_Default.server = (string)Registry.GetValue(RegConfigPath, "server", "")) == null)
                {
                    Registry.SetValue(RegConfigPath, "server", "");
                    LI_Default.server = "";
                }
                if ( (LI_Default.brokersURL = (string)Registry.GetValue(RegConfigPath, "brokersURL", "broker/xml" ) ) == null )
                {
                    Registry.SetValue(RegConfigPath, "brokersURL", "broker/xml");
                    LI_Default.brokersURL = "broker/xml";
                }
                if ((LI_Default.username = (string)Registry.GetValue(RegConfigPath, "username", "" ) ) == null )
                {
                    Registry.SetValue(RegConfigPath, "username", "");
                    LI_Default.username = "";
                }
                if ( (LI_Default.password = (string)Registry.GetValue(RegConfigPath, "password", "" ) ) == null )
                {
                    Registry.SetValue(RegConfigPath, "password", "");
                    LI_Default.password = "";
                }
                // Decrypting a password that was stored unscrambled gives other text rather than
                // an error; the empty catch only guards against an exception.
                try
                {
                    LI_Default.password = DecryptString( LI_Default.password );
                }
                catch{}
                if ((LI_Default.domain = (string)Registry.GetValue(RegConfigPath, "domain", "" ) ) == null )
                {
                    Registry.SetValue(RegConfigPath, "domain", "");
                    LI_Default.domain = "";
                }
                string autologin = (string)Registry.GetValue(RegConfigPath, "autologin", "false" );
                if (autologin == null)
                {
                    Registry.SetValue(RegConfigPath, "autologin", "false");
                    LI_Default.AutoLogin = false;
                }
                else
                {
                    if (autologin == "true")
                        LI_Default.AutoLogin = true;
                    else
                        LI_Default.AutoLogin = false;
                }
                // Uses ToString rather than a cast, so a non-string registry value here is kept as
                // text.
                hideRDPbar = Registry.GetValue(RegConfigPath, "hideRDPbar", "false").ToString();
                // An empty string or a missing key resets the mode to "0" in the registry; text
                // that does not parse leaves the field at 0 via TryParse.
                string screen_mode = (string)Registry.GetValue(RegConfigPath, "ScreenMode", "0" );
                if (screen_mode == null || screen_mode.Length == 0)
                {
                    Registry.SetValue(RegConfigPath, "ScreenMode", "0");
                    LI_Default.ScreenMode = 0;
                }
                else
                    int.TryParse( screen_mode, out LI_Default.ScreenMode );
                string logoffmode = (string)Registry.GetValue(RegConfigPath, "LogoffMode", "0" );
                if (logoffmode == null || logoffmode.Length == 0)
                {
                    Registry.SetValue(RegConfigPath, "LogoffMode", "0");
                    LI_Default.LogoffMode = 0;
                }
                else
                    int.TryParse( logoffmode, out LI_Default.LogoffMode );

                // Stored values that are present but empty fall back to broker version "4.6" and
                // path "/broker/xml".
                if (LI_Default.broker_version.Length < 1)
                    LI_Default.broker_version = "4.6";

                if (LI_Default.brokersURL.Length < 1 )
                    LI_Default.brokersURL = "/broker/xml";

                // Makes sure the path starts with '/' before it is joined to the server, e.g.
                // "broker/xml" becomes "/broker/xml".
                if ( LI_Default.brokersURL.IndexOf( "/" ) != 0 )
                    LI_Default.brokersURL = "/" + LI_Default.brokersURL;

                textBoxServer.Text = LI_Default.server;
                textBoxUser.Text = ( LI_Default.username );
                textBoxPass.Text = ( LI_Default.password );
                comboBoxDomains.Items.Add( LI_Default.domain );
                comboBoxDomains.Text = LI_Default.domain;
                // As in the file loader: the Secure box follows the stored scheme, and an empty
                // server leaves it checked.
                if ( textBoxServer.Text.Length > 0 )
                {
                    if( textBoxServer.Text.IndexOf( "https://" ) == 0 )
                        checkBoxSecure.Checked = true;
                    else
                        checkBoxSecure.Checked = false;
                }
                // RDP add-on check, done after the form fields are filled; a missing value exits
                // the application.
                if ( (RDPVersion = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Apps\\AddOn RDP", "AppVersion", null )) == null )
                {
                    MessageBox.Show( "Please install RDP first and restart VDM Client.","Error: RDP not installed" );
                    Application.Exit();
                }
            }
            catch (Exception){}
        }

        /// <summary>
        /// Centers any Form inside the primary screen's working area using only its width and
        /// height; for example, a 400x340 form in an 800x600 area goes to (200,130). Any exception,
        /// including a wrong argument type, is ignored.
        /// </summary>
        public void CenterForm(object i_form)
        {
            try
            {
                Form form = (Form)i_form;
                Screen screen = Screen.PrimaryScreen;
                Rectangle workingRectangle = screen.WorkingArea;
                // The point is measured from the screen origin; the working area's own X and Y are
                // not added.
                Point point = new Point((workingRectangle.Width - form.Width) / 2, (workingRectangle.Height - form.Height) / 2);
                form.Location = point;
            }
            catch (Exception){}
        }

        /// <summary>
        /// Centering happens on Load, before the form is first shown.
        /// </summary>
        private void VDMclientForm_Load(object sender, System.EventArgs e)
        {
            CenterForm(this);
        }
        private void VDMclientForm_Shown(object sender, System.EventArgs e)
        {
            // Connecting disables the form, which must be shown first to take input again.
            if (LI_Default.AutoLogin || locked == true)
                doNext();
        }
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            Close();
        }
        /// <summary>
        /// Runs on its own thread during a request, polling XCL every 40 ms and passing only
        /// changed values to the UI thread through Invoke. It ends once pbar_th_running turns
        /// false.
        /// </summary>
        private void doPbar()
        {
            string last_progress_msg = "";
            int last_progress = 0;
            while ( pbar_th_running )
            {
                // Comparing with the last values sent keeps Invoke calls to real changes rather
                // than one per tick.
                if ( last_progress_msg != XCL.progress_msg )
                {
                    this.Invoke( new ThreadStart( delegate {  PF.labelStatus.Text = XCL.progress_msg; } ) );
                    last_progress_msg = XCL.progress_msg;
                }
                if ( last_progress != XCL.progress )
                {
                    this.Invoke( new ThreadStart( delegate { PF.progressBar.Value = XCL.progress; } ) );
                    last_progress = XCL.progress;
                }
                // Worst-case stop delay is about one 40 ms tick; the 80 ms pause before each new
                // poller and the 100 ms pause on close both cover it.
                Thread.Sleep( 40 );
            }
        }
        /// <summary>
        /// String overload: wraps the XML in a reader with no resolver, so external references are
        /// not fetched, and passes it to the reader overload.
        /// </summary>
        public ArrayList getXmlNodeValues(string NodePath, string ParamNode, string ParamString, string XmlSource)
        {
            System.IO.StringReader stringReader = new System.IO.StringReader(XmlSource);
            System.Xml.XmlTextReader XTR = new System.Xml.XmlTextReader(stringReader);
            XTR.XmlResolver = null;
            ArrayList result = getXmlNodeValues(NodePath, ParamNode, ParamString, XTR);
            XTR.Close();
            stringReader.Close();
            return result;
        }
        /// <summary>
        /// Returns the value texts of the param whose ParamNode text equals ParamString. Example:
        /// path "...&gt;params&gt;param" with "name" and "domain" returns every value under that
        /// param's values element. Returns null when no param matches, and the reader is closed
        /// either way.
        /// </summary>
        public ArrayList getXmlNodeValues(string NodePath, string ParamNode, string ParamString, XmlTextReader XTR)
        {
            string[] xmlNodes = NodePath.Split(new char[] { '>' });
            ArrayList annList = new ArrayList();
            foreach (string xmlNode in xmlNodes)
            {
                // Each '>' step moves to the first matching element below the current one; a step
                // that is not found leaves the reader further on and no error is raised.
                XTR.ReadToDescendant(xmlNode);
            }
            // The element reached by the last step, e.g. "param", is the sibling name the loop
            // walks through.
            string Node = XTR.Name;
            do
            {
                // Only the first ParamNode element inside each sibling is compared with
                // ParamString.
                if (XTR.ReadToDescendant(ParamNode))
                {
                    // ReadString leaves the reader after the name text, so the search for a values
                    // sibling starts right after the name element.
                    if (ParamString == XTR.ReadString())
                    {
                        // Collects the first value and then each following value sibling; an empty
                        // values element gives an empty list rather than null.
                        XTR.ReadToNextSibling("values");
                        if (XTR.ReadToDescendant("value"))
                            annList.Add(XTR.ReadString());
                        while (XTR.ReadToNextSibling("value"))
                        {
                            annList.Add(XTR.ReadString());

                        }
                        XTR.Close();
                        return annList;
                    }
                    // No match: the reader moves to this element's end tag so that
                    // ReadToNextSibling can move on to the next element of the same name.
                    while (XTR.Read())
                    {
                        if (XTR.NodeType == XmlNodeType.EndElement && XTR.Name == Node)
                            break;

                    }
                }

            } while (XTR.ReadToNextSibling(Node));
            XTR.Close();
            // Null, not an empty list, means no param matched; callers check for null before using
            // the list.
            return null;
        }

        /// <summary>
        /// Returns the text of the first d_Node found below the element the path leads to, or an
        /// empty string when there is none; the reader is closed either way.
        /// </summary>
        public string getXmlNodeValue(string NodePath, string d_Node, XmlTextReader XTR)
        {
            string[] xmlNodes = NodePath.Split( new char[] { '>' } );
            string resultString = string.Empty;
            foreach ( string xmlNode in xmlNodes )
                XTR.ReadToDescendant( xmlNode );

            // An empty string is also what comes back for a missing response, so callers treat a
            // missing result as neither "ok" nor "partial".
            if ( XTR.ReadToDescendant( d_Node ) )
                resultString = XTR.ReadString();
            XTR.Close();
            return resultString;
        }
        /// <summary>
        /// String overload with the resolver turned off, like the list version; each call parses
        /// the response again from the start.
        /// </summary>
        public string getXmlNodeValue(string NodePath, string d_Node, string XmlSource)
        {
            System.IO.StringReader stringReader = new System.IO.StringReader( XmlSource );
            System.Xml.XmlTextReader XTR = new System.Xml.XmlTextReader( stringReader );
            XTR.XmlResolver = null;
            string result = getXmlNodeValue( NodePath, d_Node, XTR );
            XTR.Close();
            stringReader.Close();
            return result;
        }

        /// <summary>
        /// Returns the wizard to the server step: it clears the input fields, hides every panel and
        /// restores the "Next &gt;" label that buttonNext_Click dispatches on.
        /// </summary>
        public void MainScreen()
        {
            if (this.InvokeRequired)                //call this procedure from the main thread
            {
                this.Invoke( new ThreadStart( LoginScreen ) );
                return;
            }
            
            CleanLoginScreen();
            panelUserLogin.Visible = false;
            panelPINLogin.Visible = false;
            panelDisclaimer.Visible = false;
            buttonBack.Visible = false;
            buttonNext.Text = "Next >";
            // A locked form cannot edit the server, so it goes straight back to the configuration
            // request.
            if (locked == false)
            {
                textBoxServer.Enabled = true;
                checkBoxSecure.Enabled = true;
                buttonSettings.Visible = true;
            }
            else
                doNext();
        }

        /// <summary>
        /// Moves to the login stage: the server fields are frozen and the button label changes to
        /// "Login", which makes buttonNext_Click call doLogin. Back is offered only when the form
        /// is not locked.
        /// </summary>
        private void LoginScreen()
        {
            if (this.InvokeRequired)                //call this procedure from the main thread
            {
                this.Invoke( new ThreadStart( LoginScreen ) );
                return ;
            }
            
            if (locked == false)
                buttonBack.Visible = true;
            textBoxServer.Enabled = false;
            checkBoxSecure.Enabled = false;
            buttonSettings.Visible = false;
            // This exact text is compared in buttonNext_Click; changing one without the other
            // leaves the button with nothing to do.
            buttonNext.Text = "Login";
        }
        /// <summary>
        /// Shows the username, password and domain panel and hides the others. With auto-login the
        /// stored credentials are submitted at once, because doLogin chooses its request by which
        /// panel is visible.
        /// </summary>
        private void ShowPasswordScreen()
        {
            if (this.InvokeRequired)                //call this procedure from the main thread
            {
                this.Invoke( new ThreadStart( LoginScreen ) );
                return ;
            }

            panelUserLogin.Visible = true;
            panelPINLogin.Visible = false;
            panelDisclaimer.Visible = false;
            // Auto-login depends on the panel being visible before doLogin runs.
            if (LI_Default.AutoLogin)
                doLogin();
        }
        /// <summary>
        /// Shows a not-supported message and closes the form instead of asking for a passcode.
        /// </summary>
        private void ShowPINScreen()
        {
            if (this.InvokeRequired)                //call this procedure from the main thread
            {
                this.Invoke( new ThreadStart( LoginScreen ) );
                return ;
            }
            MessageBox.Show("RSA SecurID feature is not supported on this View Client\n");
            this.Close();
            // VDMclientForm_Closing disposes the form, so once Close has gone through this
            // returns, and the panel switch below runs only if the form is still alive.
            if (this.IsDisposed)
                return;
            panelUserLogin.Visible = false;
            panelPINLogin.Visible = true;
            panelDisclaimer.Visible = false;
            if (LI_Default.AutoLogin)
                doLogin();
        }    
        /// <summary>
        /// Shows the broker's disclaimer text; with auto-login the Agree box is ticked for the user
        /// and the acceptance is sent at once.
        /// </summary>
        private void ShowDisclaimerScreen()
        {
            if (this.InvokeRequired)                //call this procedure from the main thread
            {
                this.Invoke( new ThreadStart( LoginScreen ) );
                return ;
            }
            panelUserLogin.Visible = false;
            panelPINLogin.Visible = false;
            panelDisclaimer.Visible = true;
            if (LI_Default.AutoLogin)
            {
                // Ticking the box first is needed, because VDMdisclaimerLogin refuses to send
                // anything while it is unchecked.
                checkBoxAcceptDisc.Checked = true;
                doLogin();
            }
        }
        /// <summary>
        /// Handles the get-configuration response. "ok" moves to the login stage, and "partial"
        /// also moves there and opens the panel named by the screen element. Any other result shows
        /// the broker's error code and message with a Retry option.
        /// </summary>
        private void process_VDMGetConfig(string Response)
        {
            string result = getXmlNodeValue("configuration", "result", Response);
            string screenName = getXmlNodeValue("configuration>authentication>screen", "name", Response);

            if ( result == "ok" )
            {
                LoginScreen();
            }
            else if ( result == "partial" )
            {
                LoginScreen();
                switch ( screenName )
                {
                    // Fills the domain list from the broker's domain param. The stored default
                    // domain is selected when it matches, ignoring case. Otherwise the first
                    // broker domain is selected, or the default is added at the end and selected.
                    case "windows-password":
                        comboBoxDomains.Items.Clear();
                        ArrayList domainsList = getXmlNodeValues( "configuration>authentication>screen>params>param", "name", "domain", Response );
                        // No domain param in the response leaves the list empty and the password
                        // panel hidden.
                        if (domainsList == null ) return;
                        int nrDom = 0;
                        int hasDomain = 0;
                        foreach ( string the_domain in domainsList )
                        {
                            if ( the_domain != null && the_domain.Trim().Length > 0 )
                            {
                                comboBoxDomains.Items.Add( the_domain );
                                // Example: default "corp" and broker domains {"A","CORP"} give
                                // items A and CORP with index 1 selected.
                                if ( LI_Default.domain != null && string.Compare( LI_Default.domain, the_domain, true ) == 0 )
                                {
                                    comboBoxDomains.SelectedIndex = nrDom;
                                    hasDomain = 1;
                                }
                                nrDom++;
                            }
                        }
                        // Example: default "X" with broker domains {"A","B"}: index 0 is selected,
                        // then "X" is appended as item 2 and selected, so the default wins.
                        if ( hasDomain == 0 )
                        {
                            if ( nrDom > 0 ) comboBoxDomains.SelectedIndex = 0;
                            if ( LI_Default.domain != null && LI_Default.domain.Trim().Length > 0 )
                            {
                                comboBoxDomains.Items.Add( LI_Default.domain );
                                comboBoxDomains.SelectedIndex = nrDom;
                            }
                        }
                        ShowPasswordScreen();
                        domainsList.Clear(); domainsList = null;
                        break;
                    case "securid-passcode":
                        ShowPINScreen();
                        break;
                    case "disclaimer":
                        // The disclaimer arrives as one or more value texts, which are joined in
                        // order; blank pieces are dropped.
                        ArrayList disclaimerList = getXmlNodeValues( "configuration>authentication>screen>params>param", "name", "text", Response );
                        if ( disclaimerList == null ) return;
                        textBoxDisclaimer.Text = "";
                        foreach ( string the_fraction in disclaimerList )
                        {
                            if ( the_fraction != null && the_fraction.Trim().Length > 0 )
                                textBoxDisclaimer.Text += the_fraction;
                        }
                        ShowDisclaimerScreen();
                        disclaimerList.Clear();disclaimerList = null;
                        break;
                }
            }
            else
            {
                // Errors come back in broker-level error-code and error-message elements; either
                // one missing shows as empty text.
                string errorCode = getXmlNodeValue( "broker", "error-code", Response );
                string errorMsg = getXmlNodeValue( "broker", "error-message", Response );
                // Retry starts again from the first step, which on a locked form sends the
                // configuration request again at once.
                if ( MessageBox.Show( "ERROR: " +  errorCode + "\r\n\r\n" + errorMsg + "\r\n\r\nWould you like to retry?" , "Error Message", MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Retry )
                    MainScreen();
            }
        }
        /// <summary>
        /// Sends the opening get-configuration request, &lt;broker
        /// version="..."&gt;&lt;get-configuration/&gt;&lt;/broker&gt;, to LI_Active.server plus the
        /// broker path. It returns at once, and process_VDMGetConfig runs on the UI thread when the
        /// reply arrives.
        /// </summary>
        private void VDMGetConfiguration()
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter( stringWriter );
            xmlWriter.Formatting = System.Xml.Formatting.Indented;
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement( "broker" );
            xmlWriter.WriteAttributeString( "version", LI_Default.broker_version );
            xmlWriter.WriteStartElement( "get-configuration" );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
            string XMLrequest = stringWriter.ToString();
            stringWriter.Close();
            // The form stays disabled until the worker thread re-enables it through Invoke, on
            // both success and failure.
            this.Enabled = false;
            string response = "";
            string URL = LI_Active.server + LI_Default.brokersURL;
            try
            {
                PF.Show();
                // The worker thread's order matters. It stops any earlier poller and waits 80 ms
                // for it to exit, starts a new poller, then blocks in resolve. It joins the poller
                // before switching to the UI thread, so no progress update arrives after the
                // response handling starts.
                ParameterizedThreadStart pts = new ParameterizedThreadStart( delegate
                                                                {
                                                                    Thread pbarthread = new Thread( new ThreadStart( this.doPbar ) );
                                                                    try
                                                                    {
                                                                        // Clearing the flag and sleeping longer than
                                                                        // doPbar's 40 ms tick lets a poller left from an
                                                                        // earlier request see the flag and stop.
                                                                        pbar_th_running = false;
                                                                        Thread.Sleep( 80 );
                                                                        pbar_th_running = true;
                                                                        pbarthread.Start();
                                                                        // Blocking network call on this worker thread; the
                                                                        // UI stays responsive, but disabled, meanwhile.
                                                                        response = XCL.resolve( URL, LI_Default.proxyAddress, XMLrequest );
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();

                                                                        // Form controls may only be touched on the thread
                                                                        // that owns them, so hiding the progress window,
                                                                        // re-enabling the form and reading the response all
                                                                        // run through Invoke.
                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                            process_VDMGetConfig(response);
                                                                        } ) );
                                                                    }
                                                                    catch ( Exception ex )
                                                                    {
                                                                        // On failure the poller is stopped and joined first,
                                                                        // and the message box is shown from the worker
                                                                        // thread before the form is re-enabled.
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();
                                                                        MessageBox.Show( ex.Message );
                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                        } ) );
                                                                    }
                                                                } );

                // The thread is started without an argument; the delegate ignores the parameter
                // and captures URL, XMLrequest and response instead.
                Thread th = new Thread( pts );
                th.Start();
            }
            catch( Exception ex )
            {
                MessageBox.Show( ex.Message );
            }
        }
        
        /// <summary>
        /// Builds LI_Active.server from the text box and the Secure box, then requests the
        /// configuration. An empty server only unlocks the server fields so it can be typed.
        /// </summary>
        private void doNext()
        {
            if (textBoxServer.Text.Length == 0)
            {
                textBoxServer.Enabled = true;
                checkBoxSecure.Enabled = true;
                return;
            }
            if (textBoxServer.Text.IndexOf("http://") == 0)
                LI_Active.server = textBoxServer.Text.Remove( 0, 7 );
            else if (textBoxServer.Text.IndexOf("https://") == 0)
                LI_Active.server = textBoxServer.Text.Remove( 0, 8 );
            else
                LI_Active.server = textBoxServer.Text;

            if (checkBoxSecure.Checked)
                LI_Active.server = "https://" + LI_Active.server;
            else
                LI_Active.server = "http://" + LI_Active.server;

            // Trailing slashes are trimmed because the broker path, which starts with '/', is
            // appended straight after.
            LI_Active.server = LI_Active.server.TrimEnd( new char[] { '/' } );

            VDMGetConfiguration();
        }
        /// <summary>
        /// Builds one ConnectionInfo per desktop element in the response. Inside each desktop, a
        /// field is filled only while its Length is zero, so the first id, name, type, state or
        /// session-id element met wins. A null or desktop-free response gives an empty list.
        /// </summary>
        private ArrayList getVDMDesktopsConn( string Response )
        {   
            ArrayList connList = new ArrayList();
            // A null response returns an empty list rather than null, so callers can use the
            // result directly.
            if (Response == null) return connList;
            System.IO.StringReader strr = new System.IO.StringReader( Response );
            XmlTextReader XTR = new XmlTextReader( strr );
            XTR.XmlResolver = null;
            // Finds the first desktops element anywhere in the response, then its first desktop.
            XTR.ReadToFollowing( "desktops" );
            XTR.ReadToDescendant( "desktop" );
            // The body runs at least once; with no desktop element, reading runs to the end
            // without adding anything.
            do
            {
             ConnectionInfo conn_info_tmp = new ConnectionInfo();
             while ( XTR.Read() )
             {
                 // Nested elements with the same local name also match, which is why only the
                 // first one found is kept.
                 if ( XTR.Name == "id" && XTR.NodeType == XmlNodeType.Element && XTR.NodeType != XmlNodeType.EndElement && conn_info_tmp.connID.Length == 0 )
                     conn_info_tmp.connID = XTR.ReadString();
                 if ( XTR.Name == "name" && XTR.NodeType == XmlNodeType.Element && XTR.NodeType != XmlNodeType.EndElement && conn_info_tmp.connName.Length == 0 )
                     conn_info_tmp.connName = XTR.ReadString();
                 if ( XTR.Name == "type" && XTR.NodeType == XmlNodeType.Element && XTR.NodeType != XmlNodeType.EndElement && conn_info_tmp.connType.Length == 0 )
                     conn_info_tmp.connType = XTR.ReadString();
                 if ( XTR.Name == "state" && XTR.NodeType == XmlNodeType.Element && XTR.NodeType != XmlNodeType.EndElement && conn_info_tmp.connState.Length == 0 )
                     conn_info_tmp.connState = XTR.ReadString();
                 if ( XTR.Name == "session-id" && XTR.NodeType == XmlNodeType.Element && XTR.NodeType != XmlNodeType.EndElement && conn_info_tmp.connSessionID.Length == 0 )
                     conn_info_tmp.connSessionID = XTR.ReadString();
                 // A desktop is added only when its end tag is reached; the reader then rests
                 // there so ReadToNextSibling can find the next desktop.
                 if ( XTR.NodeType == XmlNodeType.EndElement && XTR.Name == "desktop" )
                 {
                     connList.Add( conn_info_tmp );
                     break;
                 }
             }
            } while ( XTR.ReadToNextSibling( "desktop" ) );
            return connList;
        }      
        /// <summary>
        /// Handles the combined password-login response. With both authentication and desktops
        /// "ok", this form hides and the connection list opens. "partial" either shows the broker's
        /// error texts or opens the password-change form. Anything else shows the broker error.
        /// </summary>
        private void process_VDMpasswordLogin(string Response)
        {
            string result = getXmlNodeValue( "submit-authentication", "result", Response);
            if ( result == "ok" )
            {
                // If authentication succeeded but the desktops part is not "ok", nothing is shown
                // and the form stays as it is.
                string desktopsResult = getXmlNodeValue("desktops", "result", Response);
                if ( desktopsResult == "ok")
                {
                    ConnList = getVDMDesktopsConn(Response);
                    VDMConnListForm f_con = new VDMConnListForm(this);
                    this.Hide();
                    f_con.Show();
                }
            }
            else if ( result == "partial" )
            {
                // The screen name tells a wrong password (windows-password again) apart from an
                // expired one; other names are ignored.
                string screenname = getXmlNodeValue("broker>submit-authentication>authentication>screen", "name", Response);
                switch (screenname)
                {
                    case ("windows-password"):
                        // The error param's values are joined with line breaks; an empty join
                        // shows no message box.
                        ArrayList errorMsg = getXmlNodeValues("authentication>screen>params>param", "name", "error", Response);
                        if (errorMsg != null)
                        {
                            string allMsg = string.Empty;
                            foreach (string oneMsg in errorMsg)
                                allMsg = allMsg + oneMsg + "\r\n";
                            if (allMsg != string.Empty)
                                MessageBox.Show(allMsg, "Login Error");
                            errorMsg.Clear(); errorMsg = null;
                        }
                        break;
                    // The password-change form receives this form, and this form hides until it is
                    // shown again.
                    case ("windows-password-expired"):
                        NewPasswordForm npf = new NewPasswordForm(this);
                        this.Hide();
                        npf.Show();
                        break;
                }
            }
            else
            {   
                // Same broker-level error elements as the configuration step; the form stays on
                // the login stage.
                string error_code = getXmlNodeValue( "broker", "error-code", Response );
                string error_msg = getXmlNodeValue( "broker", "error-message", Response );
                MessageBox.Show(  "ERROR: " + error_code + "\r\n\r\n" +  error_msg , "Error Message");
            }

        }
        /// <summary>
        /// Sends the username, domain and password in a single do-submit-authentication request.
        /// The same request also asks for a tunnel connection with bypass-tunnel true and for the
        /// desktop list, so a successful reply already carries the desktops.
        /// </summary>
        private void VDMpasswordLogin()
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter( stringWriter );
            xmlWriter.Formatting = System.Xml.Formatting.Indented;
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement( "broker" );
            xmlWriter.WriteAttributeString( "version", LI_Default.broker_version );
            // Each param follows the name plus values/value shape that getXmlNodeValues reads in
            // replies. XmlTextWriter escapes special characters in the typed text.
            xmlWriter.WriteStartElement( "do-submit-authentication" );
            xmlWriter.WriteStartElement( "screen" );
            xmlWriter.WriteElementString( "name", "windows-password" );
            xmlWriter.WriteStartElement( "params" );

            xmlWriter.WriteStartElement( "param" );
            xmlWriter.WriteElementString( "name", "username" );
            xmlWriter.WriteStartElement( "values" );
            xmlWriter.WriteElementString( "value", textBoxUser.Text );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement( "param" );
            xmlWriter.WriteElementString( "name", "domain" );
            xmlWriter.WriteStartElement( "values" );
            xmlWriter.WriteElementString( "value", comboBoxDomains.Text );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement( "param" );
            xmlWriter.WriteElementString( "name", "password" );
            xmlWriter.WriteStartElement( "values" );
            xmlWriter.WriteElementString( "value", textBoxPass.Text );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            // Both the tunnel and desktops requests are siblings of do-submit-authentication
            // inside broker, and they are handled in the same round trip.
            xmlWriter.WriteStartElement( "get-tunnel-connection" );
            xmlWriter.WriteElementString( "bypass-tunnel", "true" );
            xmlWriter.WriteEndElement();
            // The reply's desktops section is what process_VDMpasswordLogin checks with its
            // "desktops" result lookup.
            xmlWriter.WriteStartElement( "get-desktops" );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
            string XMLrequest = stringWriter.ToString();
            stringWriter.Close();
            this.Enabled = false;
            string response = "";
            string URL = LI_Active.server + LI_Default.brokersURL;
            try
            {
                PF.Show();
                ParameterizedThreadStart pts = new ParameterizedThreadStart( delegate
                                                                {
                                                                    Thread pbarthread = new Thread( new ThreadStart( this.doPbar ) );
                                                                    try
                                                                    {
                                                                        pbar_th_running = false;
                                                                        Thread.Sleep( 80 );
                                                                        pbar_th_running = true;
                                                                        pbarthread.Start();
                                                                        response = XCL.resolve( URL, LI_Default.proxyAddress, XMLrequest );
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();

                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                            process_VDMpasswordLogin(response);
                                                                        } ) );
                                                                    }
                                                                    catch ( Exception ex )
                                                                    {
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();
                                                                        MessageBox.Show( ex.Message );
                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                        } ) );
                                                                    }
                                                                } );

                Thread th = new Thread( pts );
                th.Start();
            }
            catch( Exception ex )
            {
                MessageBox.Show( ex.Message );
            }
            
        }
        /// <summary>
        /// Resets the input fields to the loaded defaults and clears the disclaimer tick and all
        /// passcode boxes. When no default server is stored, the server text is kept as typed.
        /// </summary>
        public void CleanLoginScreen()
        {
            if (this.InvokeRequired)
            {
                this.Invoke( new ThreadStart( CleanLoginScreen ) );
                return;
            }
            
            // An empty default server would otherwise wipe an address that was typed by hand.
            if (LI_Default.server.Length > 0)
                textBoxServer.Text = LI_Default.server;
            
            textBoxUser.Text = (LI_Default.username);
            textBoxPass.Text = (LI_Default.password);
            checkBoxAcceptDisc.Checked = false;
            textBoxPIN.Text = "";
            textBoxNewPIN.Text = "";
            textBoxVerifyPIN.Text = "";
        }
        /// <summary>
        /// Handles the passcode reply; only a "partial" result asking for the Windows password is
        /// acted on, by filling the domains as in the configuration step. Any other result changes
        /// nothing on screen.
        /// </summary>
        private void process_VDMPINLogin( string Response )
        {
            string result = getXmlNodeValue("submit-authentication", "result", Response);
            // This method does not read a broker error here, so a failed passcode leaves the form
            // as it is.
            if ( result == "partial" )
            {
                string screenname = getXmlNodeValue("submit-authentication>authentication>screen", "name", Response);
                switch (screenname)
                {
                    case ("windows-password"):
                        comboBoxDomains.Items.Clear();
                        ArrayList domainsList = getXmlNodeValues("submit-authentication>authentication>screen>params>param", "name", "domain", Response);
                        if (domainsList == null) return;
                        int nrDom = 0;
                        int hasDomain = 0;
                        foreach (string the_domain in domainsList)
                        {
                            if (the_domain != null && the_domain.Trim().Length > 0)
                            {
                                comboBoxDomains.Items.Add(the_domain);
                                if (LI_Default.domain != null && string.Compare(LI_Default.domain, the_domain, true) == 0)
                                {
                                    comboBoxDomains.SelectedIndex = nrDom;
                                    hasDomain = 1;
                                }
                                nrDom++;
                            }
                        }
                        if (hasDomain == 0)
                        {
                            if (nrDom > 0) comboBoxDomains.SelectedIndex = 0;
                            if (LI_Default.domain != null && LI_Default.domain.Trim().Length > 0)
                            {
                                comboBoxDomains.Items.Add(LI_Default.domain);
                                comboBoxDomains.SelectedIndex = nrDom;
                            }
                        }
                        ShowPasswordScreen();
                        domainsList.Clear();
                        domainsList = null;
                        break;
                }
            }
        }
        /// <summary>
        /// Sends the passcode screen's username and passcode as a do-submit-authentication request,
        /// using the same worker-thread and progress flow as the other requests.
        /// </summary>
        private void VDMPINLogin()
        {
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter( stringWriter );
            xmlWriter.Formatting = System.Xml.Formatting.Indented;
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement( "broker" );
            xmlWriter.WriteAttributeString( "version", LI_Default.broker_version );
            xmlWriter.WriteStartElement( "do-submit-authentication" );
            xmlWriter.WriteStartElement( "screen" );
            // The screen name must match what the broker asked for in the previous reply's screen
            // element.
            xmlWriter.WriteElementString( "name", "securid-passcode" );
            xmlWriter.WriteStartElement( "params" );

            xmlWriter.WriteStartElement( "param" );
            xmlWriter.WriteElementString( "name", "username" );
            xmlWriter.WriteStartElement( "values" );
            xmlWriter.WriteElementString( "value", textBoxPinUser.Text );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteStartElement( "param" );
            xmlWriter.WriteElementString( "name", "passcode" );
            xmlWriter.WriteStartElement( "values" );
            xmlWriter.WriteElementString( "value", textBoxPIN.Text );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
            string XMLrequest = stringWriter.ToString();
            stringWriter.Close();
            this.Enabled = false;
            string response = "";
            string URL = LI_Active.server + LI_Default.brokersURL;
            try
            {
                PF.Show();
                ParameterizedThreadStart pts = new ParameterizedThreadStart( delegate
                                                                {
                                                                    Thread pbarthread = new Thread( new ThreadStart( this.doPbar ) );
                                                                    try
                                                                    {
                                                                        pbar_th_running = false;
                                                                        Thread.Sleep( 80 );
                                                                        pbar_th_running = true;
                                                                        pbarthread.Start();
                                                                        response = XCL.resolve( URL, LI_Default.proxyAddress, XMLrequest );
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();

                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                            process_VDMPINLogin( response );
                                                                        } ) );
                                                                    }
                                                                    catch ( Exception ex )
                                                                    {
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();
                                                                        MessageBox.Show( ex.Message );
                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                        } ) );
                                                                    }
                                                                } );

                Thread th = new Thread( pts );
                th.Start();
            }
            catch( Exception ex )
            {
                MessageBox.Show( ex.Message );
            }
        }
        /// <summary>
        /// Handles the reply to an accepted disclaimer: "partial" leads on to the passcode or
        /// password panel. Any other result shows the broker error and returns to the first step.
        /// </summary>
        private void process_VDMDisclaimer( string Response )                      
        {
            string result = getXmlNodeValue("submit-authentication", "result", Response);
            // The domain handling in the windows-password case matches the configuration step,
            // including the fallback to the stored default domain.
            if ( result == "partial" )
            {
                string screenname = getXmlNodeValue("submit-authentication>authentication>screen", "name", Response);
                switch (screenname)
                {
                    case ("securid-passcode"):
                        ShowPINScreen();
                        break;
                    case ("windows-password"):
                        comboBoxDomains.Items.Clear();
                        ArrayList domainsList = getXmlNodeValues("submit-authentication>authentication>screen>params>param", "name", "domain", Response);
                        if (domainsList == null) return;
                        int nrDom = 0;
                        int hasDomain = 0;
                        foreach (string the_domain in domainsList)
                        {
                            if (the_domain != null && the_domain.Trim().Length > 0)
                            {
                                comboBoxDomains.Items.Add(the_domain);
                                if (LI_Default.domain != null && string.Compare(LI_Default.domain, the_domain, true) == 0)
                                {
                                    comboBoxDomains.SelectedIndex = nrDom;
                                    hasDomain = 1;
                                }
                                nrDom++;
                            }
                        }
                        if (hasDomain == 0)
                        {
                            if (nrDom > 0) comboBoxDomains.SelectedIndex = 0;
                            if (LI_Default.domain != null && LI_Default.domain.Trim().Length > 0)
                            {
                                comboBoxDomains.Items.Add(LI_Default.domain);
                                comboBoxDomains.SelectedIndex = nrDom;
                            }
                        }
                        ShowPasswordScreen();
                        domainsList.Clear();
                        domainsList = null;
                        break;
                }
            }
            else
            {
                string error_code = getXmlNodeValue( "broker", "error-code", Response );
                string error_msg = getXmlNodeValue( "broker", "error-message", Response );
                MessageBox.Show(  "ERROR: " + error_code + "\r\n\r\n" +  error_msg , "Error Message");
                MainScreen();
            }
        }
        /// <summary>
        /// Sends acceptance of the disclaimer as an accept param whose value is "true". Nothing is
        /// sent while the Agree box is unchecked, and the user is told so instead.
        /// </summary>
        private void VDMdisclaimerLogin()
        {
            // The check comes first, so no request and no disabled form follow a refused
            // disclaimer.
            if (checkBoxAcceptDisc.Checked == false)
            {
                MessageBox.Show("You must accept the disclaimer to login!");
                return;
            }
            StringWriter stringWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter( stringWriter );
            xmlWriter.Formatting = System.Xml.Formatting.Indented;
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement( "broker" );
            xmlWriter.WriteAttributeString( "version", LI_Default.broker_version );
            xmlWriter.WriteStartElement( "do-submit-authentication" );
            xmlWriter.WriteStartElement( "screen" );
            xmlWriter.WriteElementString( "name", "disclaimer" );
            xmlWriter.WriteStartElement( "params" );

            xmlWriter.WriteStartElement( "param" );
            xmlWriter.WriteElementString( "name", "accept" );
            xmlWriter.WriteStartElement( "values" );
            // The box only gates sending; the value sent is always the literal "true".
            xmlWriter.WriteElementString( "value", "true" );
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();

            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            xmlWriter.Close();
            string XMLrequest = stringWriter.ToString();
            stringWriter.Close();
            this.Enabled = false;
            string response = "";
            string URL = LI_Active.server + LI_Default.brokersURL;
            try
            {
                PF.Show();
                ParameterizedThreadStart pts = new ParameterizedThreadStart( delegate
                                                                {
                                                                    Thread pbarthread = new Thread( new ThreadStart( this.doPbar ) );
                                                                    try
                                                                    {
                                                                        pbar_th_running = false;
                                                                        Thread.Sleep( 80 );
                                                                        pbar_th_running = true;
                                                                        pbarthread.Start();
                                                                        response = XCL.resolve( URL, LI_Default.proxyAddress, XMLrequest );
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();

                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                            process_VDMDisclaimer( response );
                                                                        } ) );
                                                                    }
                                                                    catch ( Exception ex )
                                                                    {
                                                                        pbar_th_running = false;
                                                                        pbarthread.Join();
                                                                        MessageBox.Show( ex.Message );
                                                                        this.Invoke( new ThreadStart( delegate
                                                                        {
                                                                            PF.Hide();
                                                                            this.Enabled = true;
                                                                            this.Activate();
                                                                        } ) );
                                                                    }
                                                                } );

                Thread th = new Thread( pts );
                th.Start();
            }
            catch( Exception ex )
            {
                MessageBox.Show( ex.Message );
            }
        }
        /// <summary>
        /// Copies the typed credentials and domain into LI_Active and normalises the server as
        /// doNext does. It then sends the request for whichever panel is visible, checked in the
        /// order password, passcode, disclaimer. If no panel is visible nothing is sent.
        /// </summary>
        private void doLogin()
        {
            LI_Active.username = ( textBoxUser.Text);
            LI_Active.password = ( textBoxPass.Text);
            LI_Active.domain = comboBoxDomains.Text;
            
            // The server is rebuilt here as well, because LI_Active.server is the base URL for the
            // submit request.
            if (textBoxServer.Text.IndexOf("http://") == 0)
                LI_Active.server = textBoxServer.Text.Remove( 0, 7 );
            else if (textBoxServer.Text.IndexOf("https://") == 0)
                LI_Active.server = textBoxServer.Text.Remove( 0, 8 );
            else
                LI_Active.server = textBoxServer.Text;

            if (checkBoxSecure.Checked)
                LI_Active.server = "https://" + LI_Active.server;
            else
                LI_Active.server = "http://" + LI_Active.server;

            LI_Active.server = LI_Active.server.TrimEnd( new char[] { '/' } );

            // Panel visibility is the only record of which screen the broker asked for, so the
            // Show...Screen methods must set it before doLogin runs.
            if (panelUserLogin.Visible)
                VDMpasswordLogin();
            else if (panelPINLogin.Visible)
                VDMPINLogin();
            else if (panelDisclaimer.Visible)
                VDMdisclaimerLogin();
        }

        /// <summary>
        /// Resubmits a password login with the credentials held in LI_Active, first copying them
        /// into the text boxes because VDMpasswordLogin reads the boxes. It can be called from any
        /// thread and moves itself to the UI thread.
        /// </summary>
        public void LoginWithNewPass()      
        {
            if (this.InvokeRequired)                //call this procedure from the main thread
            {
                this.Invoke( new ThreadStart( LoginWithNewPass ) );
                return ;
            }
            // Any other stage must already have set LI_Active.username and password to the values
            // to submit.
            textBoxUser.Text = LI_Active.username;
            textBoxPass.Text = LI_Active.password;
            VDMpasswordLogin();
        }

        /// <summary>
        /// The button's label is the stage marker: "Next &gt;" requests the configuration and
        /// "Login" submits the visible panel; any other text does nothing.
        /// </summary>
        private void buttonNext_Click(object sender, System.EventArgs e)
        {
            if ( buttonNext.Text == "Next >" )
                doNext();
            else if ( buttonNext.Text == "Login" )
                doLogin();
        }

        /// <summary>
        /// Next is enabled only when a server has been entered.
        /// </summary>
        private void textBoxServer_TextChanged(object sender, System.EventArgs e)
        {
            if (textBoxServer.Text.Length > 0)
                buttonNext.Enabled = true;
            else
                buttonNext.Enabled = false;
        }

        /// <summary>
        /// The settings dialog is modal and receives this form.
        /// </summary>
        private void buttonSettings_Click(object sender, System.EventArgs e)
        {
            ClientSettingsForm frm_csettings = new ClientSettingsForm( this );
            frm_csettings.ShowDialog();
        }

        /// <summary>
        /// Runs on every enable and disable, so each request forces a full collection twice, when
        /// it starts and when it ends.
        /// </summary>
        private void VDMclientForm_EnabledChanged(object sender, System.EventArgs e)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private void buttonBack_Click(object sender, System.EventArgs e)
        {
            MainScreen();
        }

        /// <summary>
        /// Enter in the password box submits the same way as the Login button.
        /// </summary>
        private void textBoxPass_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Return)
                doLogin();
        }

        /// <summary>
        /// Enter in the server box runs the first step, even when the box is empty, in which case
        /// doNext just re-enables the server fields.
        /// </summary>
        private void textBoxServer_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if(e.KeyCode == Keys.Return)
                doNext();
        }

        /// <summary>
        /// Stops any progress poller before disposing the form. The 100 ms pause is longer than
        /// doPbar's 40 ms tick, so the poller can see the flag and exit before the controls it
        /// updates are gone.
        /// </summary>
        private void VDMclientForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            pbar_th_running = false;
            Thread.Sleep( 100 );
            Dispose();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        private void checkBoxSecure_Click(object sender, System.EventArgs e)
        {
            if (textBoxServer.Text.Length > 0)
            {
                // No change when the typed scheme already agrees with the box, which compares
                // without regard to case.
                if( textBoxServer.Text.ToLower().StartsWith("https://") && checkBoxSecure.Checked )
                    return;
                if( textBoxServer.Text.ToLower().StartsWith("http://") && !checkBoxSecure.Checked )
                    return;

                string tmpURL = textBoxServer.Text;
                try
                {
                    // Replace removes every occurrence of either scheme, not just a leading one,
                    // before the new scheme is added; "host" with no scheme simply gains one.
                    tmpURL = textBoxServer.Text.Replace( "https://", "" );
                    tmpURL = tmpURL.Replace( "http://", "" );
                }
                catch {}
                if (checkBoxSecure.Checked)
                {
                    textBoxServer.Text = "https://" + tmpURL;
                }
                else
                {
                    textBoxServer.Text = "http://" + tmpURL;
                }
            }
        }

        private void textBoxServer_LostFocus(object sender, System.EventArgs e)
        {
            if( textBoxServer.Text.Length == 0 )
                return;
            if (checkBoxSecure.Checked)
            {
                // Unlike checkBoxSecure_Click, this prefix check is case-sensitive, and only the
                // opposite scheme is removed before the matching one is added.
                if( textBoxServer.Text.IndexOf( "https://" ) == 0 )
                    return;
                try
                {
                    string tmpURL = textBoxServer.Text.Replace( "http://", "" );
                    textBoxServer.Text = "https://" + tmpURL;
                }
                catch{}
            }
            else
            {
                if( textBoxServer.Text.IndexOf( "http://" ) == 0 )
                    return;
                try
                {
                    string tmpURL = textBoxServer.Text.Replace( "https://", "" );
                    textBoxServer.Text = "http://" + tmpURL;
                }
                catch{}
            }
        }
    }
}
