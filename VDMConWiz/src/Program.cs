using System;
using System.Windows.Forms;

namespace VDMConWiz
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main(string[] args)
		{
			// Command-line arguments are passed straight to the wizard. For -d and -s the
			// wizard has done its work and closed itself before it is ever shown.
			VDMwizard wizard = new VDMwizard(args);
			if (!wizard.IsDisposed)
				Application.Run(wizard);
		}
	}
}
