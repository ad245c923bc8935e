/*
 * Lets the user set a new password after the current one has expired, sending the change as an XML
 * request and handling the reply. The OK click checks that the two new entries match, then
 * VDMchangePassword builds the request, disables the form and runs XCL.resolve on a worker thread.
 * Meanwhile doPbar, on a second thread, copies XCL's progress message and value into the shared
 * ProgressForm, with pbar_th_running telling it when to stop. The reply is passed back to the UI
 * thread, where process_VDMchangePassword either stores the new credentials and logs in again, or
 * lists the returned error messages.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Xml;

namespace VDMClient
{
	public class NewPasswordForm : System.Windows.Forms.Form
	{
		private VDMClient.VDMclientForm VCF;
		private XMLclient XCL;
		private ProgressForm PF;
		/// <summary>
		/// Loop flag for doPbar; set true just before the poller starts and false to make it exit
		/// within one 40 ms poll.
		/// </summary>
		private bool pbar_th_running;

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label labelUser;
		private System.Windows.Forms.TextBox textBoxUser;
		private System.Windows.Forms.TextBox textBoxOldPass;
		private System.Windows.Forms.Label labelOldPass;
		private System.Windows.Forms.TextBox textBoxNewPass;
		private System.Windows.Forms.Label labelNewPass;
		private System.Windows.Forms.TextBox textBoxRetypePass;
		private System.Windows.Forms.Label labelRetypePass;
		private System.Windows.Forms.Button buttonOK;

		public NewPasswordForm(VDMClient.VDMclientForm i_VCF)
		{
			InitializeComponent();

			this.VCF = i_VCF;
			this.PF = new ProgressForm();

			this.XCL = i_VCF.XCL;
			this.pbar_th_running = false;

			// Username and current password come from the active login and sit in read-only boxes,
			// so only the new password is typed here.
			this.textBoxUser.Text = this.VCF.LI_Active.username;
			this.textBoxOldPass.Text = this.VCF.LI_Active.password;
		}

		/// <summary>
		/// Runs off the UI thread and polls every 40 ms, invoking onto the UI thread only when the
		/// message or value differs from the last one pushed.
		/// </summary>
		private void doPbar()
		{
			string current_msg;
			int current_pbar;

			current_msg = "";
			current_pbar = 0;

			while(this.pbar_th_running==true)
			{
				if(current_msg != this.XCL.progress_msg)
				{
					this.Invoke(new ThreadStart(delegate() {this.PF.labelStatus.Text = this.XCL.progress_msg;}));
					current_msg = this.XCL.progress_msg;
				}

				if(current_pbar != this.XCL.progress)
				{
					this.Invoke(new ThreadStart(delegate() {this.PF.progressBar.Value = this.XCL.progress;}));
					current_pbar = this.XCL.progress;
				}
				Thread.Sleep(40);
			}
		}

		private void process_VDMchangePassword(string Response)
		{
			// Any result other than ok or partial leaves the form open with no message shown.
			string result = this.VCF.getXmlNodeValue("submit-authentication", "result", Response);
			if(result == "ok")
			{
				MessageBox.Show("Your password has been changed successfully!");
				this.XCL.cookie = null;
				this.VCF.LI_Active.username = this.textBoxUser.Text;
				this.VCF.LI_Active.password = this.textBoxNewPass.Text;
				this.VCF.LoginWithNewPass();
				// Closing also raises NewPasswordForm_Closing, which disposes the progress form
				// and shows the main form again.
				this.Close();
			}
			else if(result == "partial")
			{
				ArrayList err_msg = this.VCF.getXmlNodeValues("authentication>screen>params>param", "name", "error", Response);
				if(err_msg != null)
				{
					string ErrMsg = String.Empty;
					foreach(String msg in err_msg)
					{
						// Each error value goes on its own line of a single message box.
						ErrMsg += msg + "\r\n";
					}
					if(ErrMsg != String.Empty)
					{
						MessageBox.Show(ErrMsg, "Login Error");
					}
					err_msg.Clear();
					err_msg = null;
				}
			}
		}

		private void VDMchangePassword()
		{
			StringWriter srequest = new StringWriter();
			XmlTextWriter request = new XmlTextWriter(srequest);

			request.Formatting = Formatting.Indented;
			request.WriteStartDocument();

			request.WriteStartElement("broker");

			request.WriteStartAttribute("version");
			request.WriteValue(this.VCF.LI_Default.broker_version);
			request.WriteEndAttribute();

			request.WriteStartElement("do-submit-authentication");

			request.WriteStartElement("screen");

			request.WriteStartElement("name");
			request.WriteString("windows-password-expired");
			request.WriteEndElement();

			request.WriteStartElement("params");

			// Each of the three params is a name element followed by values/value holding the
			// matching text box's contents.
			request.WriteStartElement("param");
			request.WriteStartElement("name");
			request.WriteString("oldPassword");
			request.WriteEndElement();
			request.WriteStartElement("values");
			request.WriteStartElement("value");
			request.WriteString(this.textBoxOldPass.Text);
			request.WriteEndElement();
			request.WriteEndElement();
			request.WriteEndElement();

			request.WriteStartElement("param");
			request.WriteStartElement("name");
			request.WriteString("newPassword1");
			request.WriteEndElement();
			request.WriteStartElement("values");
			request.WriteStartElement("value");
			request.WriteString(this.textBoxNewPass.Text);
			request.WriteEndElement();
			request.WriteEndElement();
			request.WriteEndElement();

			request.WriteStartElement("param");
			request.WriteStartElement("name");
			request.WriteString("newPassword2");
			request.WriteEndElement();
			request.WriteStartElement("values");
			request.WriteStartElement("value");
			request.WriteString(this.textBoxRetypePass.Text);
			request.WriteEndElement();
			request.WriteEndElement();
			request.WriteEndElement();
			
			// Closes params, screen, do-submit-authentication and broker in turn.
			request.WriteEndElement();
			request.WriteEndElement();
			
			request.WriteEndElement();
			request.WriteEndElement();
		
			request.WriteEndDocument();
			request.Close();
			string XMLrequest = srequest.ToString();
			srequest.Close();

			request = null;
			srequest = null;

			// The form stays disabled until the worker thread invokes back, on success or failure,
			// so OK cannot be pressed again meanwhile.
			this.Enabled = false;

			string response = "";
			string URL = this.VCF.LI_Active.server + this.VCF.LI_Default.brokersURL;

			try
			{
				this.PF.Show();
				Thread th = new Thread(new ThreadStart(delegate()
				{
					Thread pbarThread = new Thread(new ThreadStart(this.doPbar));

					try
					{
						// Clearing the flag and waiting 80 ms, two poll intervals, lets a poller
						// still running from an earlier request exit before the flag is raised
						// again.
						this.pbar_th_running = false;
						Thread.Sleep(80);

						this.pbar_th_running = true;
						pbarThread.Start();
				
						// Blocks this worker thread until the reply arrives; response is captured
						// by the closures and read in the UI-thread delegate below.
						response = this.XCL.resolve(URL, this.VCF.LI_Default.proxyAddress, XMLrequest);

						this.pbar_th_running = false;
						// Stopping and joining the poller before invoking means no progress update
						// can arrive after the progress form is hidden.
						pbarThread.Join();

						this.Invoke(new ThreadStart(delegate() { this.PF.Hide(); this.Enabled = true; this.Activate(); this.process_VDMchangePassword(response);}));
					}
					catch(Exception ex)
					{
						// On failure the poller is stopped the same way and the form re-enabled,
						// but no reply is processed.
						this.pbar_th_running=false;
						pbarThread.Join();	

						MessageBox.Show(ex.Message);
						this.Invoke(new ThreadStart(delegate() { this.PF.Hide(); this.Enabled = true; this.Activate();})); 
					}
				}));
		
				th.Start();	
			}
			catch(Exception ex)
			{
				// Only covers showing the progress form and creating or starting the thread;
				// errors from the request itself are handled inside the worker.
				MessageBox.Show(ex.Message);
			}	

		}

		private void buttonOK_Click(object sender, System.EventArgs e)
		{
			// Only the two new entries are compared, so matching empty values still go on to the
			// request.
			if( this.textBoxNewPass.Text  != this.textBoxRetypePass.Text)
			{
				MessageBox.Show("Password doesn't match!", "Error: Cannot set new password");
				return;
			}
			
			this.VDMchangePassword();
		}

		private void NewPasswordForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			// Tells any running poller to stop and gives it time to exit before the progress form
			// it writes to is disposed.
			this.pbar_th_running = false;
			Application.DoEvents();
			Thread.Sleep(100);
			this.PF.Close();
			this.PF.Dispose();
			this.PF = null;

			GC.Collect();
			GC.WaitForPendingFinalizers();

			// Returns to the main form whichever way this form is closed.
			this.VCF.Show();
		}

		private void NewPasswordForm_Load(object sender, System.EventArgs e)
		{
			this.VCF.CenterForm(this);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			this.labelUser = new System.Windows.Forms.Label();
			this.textBoxUser = new System.Windows.Forms.TextBox();
			this.textBoxOldPass = new System.Windows.Forms.TextBox();
			this.labelOldPass = new System.Windows.Forms.Label();
			this.textBoxNewPass = new System.Windows.Forms.TextBox();
			this.labelNewPass = new System.Windows.Forms.Label();
			this.textBoxRetypePass = new System.Windows.Forms.TextBox();
			this.labelRetypePass = new System.Windows.Forms.Label();
			this.buttonOK = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelUser
			// 
			this.labelUser.Location = new System.Drawing.Point(13, 12);
			this.labelUser.Name = "labelUser";
			this.labelUser.Size = new System.Drawing.Size(101, 23);
			this.labelUser.Text = "Username";
			// 
			// textBoxUser
			// 
			this.textBoxUser.Location = new System.Drawing.Point(124, 12);
			this.textBoxUser.Name = "textBoxUser";
			this.textBoxUser.ReadOnly = true;
			this.textBoxUser.Size = new System.Drawing.Size(187, 23);
			this.textBoxUser.TabIndex = 0;
			// 
			// textBoxOldPass
			// 
			this.textBoxOldPass.Location = new System.Drawing.Point(124, 41);
			this.textBoxOldPass.Name = "textBoxOldPass";
			this.textBoxOldPass.PasswordChar = '*';
			this.textBoxOldPass.ReadOnly = true;
			this.textBoxOldPass.Size = new System.Drawing.Size(187, 23);
			this.textBoxOldPass.TabIndex = 1;
			// 
			// labelOldPass
			// 
			this.labelOldPass.Location = new System.Drawing.Point(13, 41);
			this.labelOldPass.Name = "labelOldPass";
			this.labelOldPass.Size = new System.Drawing.Size(101, 23);
			this.labelOldPass.Text = "Old Password";
			// 
			// textBoxNewPass
			// 
			this.textBoxNewPass.Location = new System.Drawing.Point(124, 87);
			this.textBoxNewPass.Name = "textBoxNewPass";
			this.textBoxNewPass.PasswordChar = '*';
			this.textBoxNewPass.Size = new System.Drawing.Size(187, 23);
			this.textBoxNewPass.TabIndex = 2;
			// 
			// labelNewPass
			// 
			this.labelNewPass.Location = new System.Drawing.Point(13, 87);
			this.labelNewPass.Name = "labelNewPass";
			this.labelNewPass.Size = new System.Drawing.Size(101, 23);
			this.labelNewPass.Text = "New Password";
			// 
			// textBoxRetypePass
			// 
			this.textBoxRetypePass.Location = new System.Drawing.Point(124, 116);
			this.textBoxRetypePass.Name = "textBoxRetypePass";
			this.textBoxRetypePass.PasswordChar = '*';
			this.textBoxRetypePass.Size = new System.Drawing.Size(187, 23);
			this.textBoxRetypePass.TabIndex = 3;
			// 
			// labelRetypePass
			// 
			this.labelRetypePass.Location = new System.Drawing.Point(13, 116);
			this.labelRetypePass.Name = "labelRetypePass";
			this.labelRetypePass.Size = new System.Drawing.Size(110, 23);
			this.labelRetypePass.Text = "Retype Password";
			// 
			// buttonOK
			// 
			this.buttonOK.Location = new System.Drawing.Point(239, 158);
			this.buttonOK.Name = "buttonOK";
			this.buttonOK.Size = new System.Drawing.Size(72, 27);
			this.buttonOK.TabIndex = 4;
			this.buttonOK.Text = "OK";
			this.buttonOK.Click += new System.EventHandler(this.buttonOK_Click);
			// 
			// NewPasswordForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(321, 195);
			this.Controls.Add(this.buttonOK);
			this.Controls.Add(this.textBoxRetypePass);
			this.Controls.Add(this.labelRetypePass);
			this.Controls.Add(this.textBoxNewPass);
			this.Controls.Add(this.labelNewPass);
			this.Controls.Add(this.textBoxOldPass);
			this.Controls.Add(this.labelOldPass);
			this.Controls.Add(this.textBoxUser);
			this.Controls.Add(this.labelUser);
			this.Name = "NewPasswordForm";
			this.Text = "Your Password Expired!";
			this.Load += new System.EventHandler(this.NewPasswordForm_Load);
			this.Closing += new System.ComponentModel.CancelEventHandler(this.NewPasswordForm_Closing);
			this.ResumeLayout(false);

		}
		#endregion
	}
}
