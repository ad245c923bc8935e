/*
 * Sets up a topmost "Connection Options" dialog without maximize or minimize buttons, whose
 * constructor builds the layout and whose disposal releases its component container.
 */
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;

namespace VDMClient
{
    public class FormConnOptions : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        public FormConnOptions()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                if (components != null) 
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(385, 246);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormConnOptions";
            this.Text = "Connection Options";
            this.TopMost = true;
            this.ResumeLayout(false);
        }
    }
}
