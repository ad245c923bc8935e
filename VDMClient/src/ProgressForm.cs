/*
 * Small dialog whose public status label and progress bar are written by other forms; it centres
 * itself on the primary screen's working area when loaded.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace VDMClient
{
	public class ProgressForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		public System.Windows.Forms.Label labelStatus;
		public System.Windows.Forms.ProgressBar progressBar;
		public System.Windows.Forms.Label labelSpMsg;

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
			this.labelStatus = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.labelSpMsg = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// labelStatus
			// 
			this.labelStatus.Location = new System.Drawing.Point(13, 11);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(318, 35);
			this.labelStatus.Text = "[Status]";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(13, 65);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(318, 20);
			// 
			// labelSpMsg
			// 
			this.labelSpMsg.Font = new System.Drawing.Font("Tahoma", 8F, System.Drawing.FontStyle.Regular);
			this.labelSpMsg.Location = new System.Drawing.Point(13, 46);
			this.labelSpMsg.Name = "labelSpMsg";
			this.labelSpMsg.Size = new System.Drawing.Size(318, 16);
			this.labelSpMsg.Text = "[Special Message]";
			// 
			// ProgressForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.AutoScroll = true;
			this.ClientSize = new System.Drawing.Size(344, 92);
			this.ControlBox = false;
			this.Controls.Add(this.labelSpMsg);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.labelStatus);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "ProgressForm";
			this.Text = "Progress....";
			this.Load += new System.EventHandler(this.ProgressForm_Load);
			this.ResumeLayout(false);

		}

		public ProgressForm()
		{
			InitializeComponent();
			// Blanks the designer placeholder texts so nothing shows until a caller sets them.
			this.labelSpMsg.Text = "";
			this.labelStatus.Text = "";
		}

		private void ProgressForm_Load(object sender, System.EventArgs e)
		{
			try
			{
				Screen myscreen = Screen.PrimaryScreen;
				
				Rectangle rect = myscreen.WorkingArea;
				
				// For example, a 640x480 working area and a 350x120 form give (145, 180); any
				// exception leaves the default location.
				Point myloc = new Point((rect.Width - this.Width) / 2, (rect.Height - this.Height) / 2);
				this.Location = myloc;

			}
			catch (Exception)
			{}
		}

	}
}
