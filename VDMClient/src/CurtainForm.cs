/*
 * Covers the screen with a borderless, topmost, maximized form while the taskbar window is
 * collapsed, then restores both after a timed delay. showWinTaskbar(false) shrinks the taskbar to
 * zero size, resets the tick count, starts the one-second timer and shows the form. The Tick
 * handler later calls showWinTaskbar(true), which moves the taskbar back, stops the timer, hides
 * the form and brings the TSSHELLWND window forward.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace VDMClient
{
	public class CurtainForm : System.Windows.Forms.Form
	{
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Timer CurtainTimer;

		/// <summary>
		/// Ticks counted since the curtain was shown; set back to 0 on each show and again when the
		/// restore is triggered.
		/// </summary>
		private int TimerCount;

		[DllImport("coredll.dll")] 
		private static extern IntPtr FindWindow(string lpClassName, string lpWindowName); 
		[DllImport("coredll.dll")] 
		private static extern bool MoveWindow(IntPtr hwnd, int iX, int iY, int iWidth, int iHeight, bool bRepaint); 
		[DllImport("coredll.dll")] 
		private static extern bool SetForegroundWindow(IntPtr hwnd); 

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
			this.CurtainTimer = new System.Windows.Forms.Timer();
			this.SuspendLayout();
			// 
			// CurtainTimer
			// 
			this.CurtainTimer.Interval = 1000;
			this.CurtainTimer.Tick += new System.EventHandler(this.CurtainTimer_Tick);
			// 
			// CurtainForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
			this.BackColor = System.Drawing.SystemColors.Desktop;
			this.ClientSize = new System.Drawing.Size(640, 480);
			this.ControlBox = false;
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "CurtainForm";
			this.TopMost = true;
			this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
			this.ResumeLayout(false);

		}
		
		private Rectangle getCurrentResolution()
		{
			Screen myscreen = Screen.PrimaryScreen;

			return myscreen.WorkingArea;
		}

		public void showWinTaskbar(bool show) 
		{
			Rectangle myscreen = getCurrentResolution();

			//Locate the taskbar window 
			IntPtr hwnd = FindWindow("HHTaskBar", null); 
			//Was it found?  If so, proceed. 
			if (!hwnd.Equals(IntPtr.Zero)) 
			{ 
				// Both branches depend on the HHTaskBar window being found: without it the form is
				// neither shown nor hidden and the timer is not touched.
				if (show)
				{
					// Places a 26-pixel-high, full-width taskbar at y = working-area height, just
					// below the working area.
					MoveWindow(hwnd, 0, myscreen.Height, myscreen.Width, 26, true); 
					CurtainTimer.Enabled = false;
					this.Hide();
					hwnd=FindWindow("TSSHELLWND",null);
					SetForegroundWindow(hwnd);
				}
				else
				{
					MoveWindow(hwnd, 0, 0, 0, 0, true); 
					this.TimerCount = 0;
					CurtainTimer.Enabled = true;
					this.Show();
				}
			} 
		}

		public CurtainForm()
		{
			InitializeComponent();

			this.TimerCount = 0;
		}

		private void CurtainTimer_Tick(object sender, System.EventArgs e)
		{
			// Ticks 1 to 8 raise the count from 0 to 8; the 9th tick, about 9 seconds at the 1000
			// ms interval, finds 8 > 7 and restores the taskbar.
			if (TimerCount <= 7)
			{
				TimerCount++;
				return;
			}
			
			TimerCount = 0;
			showWinTaskbar(true);
		}
	}
}
