using System;
using System.Windows.Forms;

namespace VDMClient
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[MTAThread]
		static void Main(string[] args)
		{
			// Command-line arguments are passed straight to the main form.
			Application.Run(new VDMclientForm(args));			
		}
	}

    
}
