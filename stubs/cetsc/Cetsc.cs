// Stand-in for cetsc.exe, the thin client's RDP client. It reads the .rdp file that VDMclient
// names (RDP 6.0 or 5.5 format) and shows which desktop it would open; the session lasts until
// this window is closed.
// Usage: mono cetsc.exe FILE.rdp   (a name without a folder is at the device root, /)
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Cetsc
{
	static class Cetsc
	{
		[STAThread]
		static void Main(string[] args)
		{
			string path = args[0];
			if (Path.GetDirectoryName(path) == "")
				path = "/" + path;
			string address = "", port = "", screen = "";
			foreach (string line in File.ReadAllLines(path))
			{
				string[] part = line.Split(new char[] { ':' }, 3);
				if (part.Length < 3)
					continue;
				if (part[0] == "full address" || part[0] == "ServerName")
					address = part[2];
				else if (part[0] == "server port" || part[0] == "MCSPort")
					port = part[2];
				else if (part[0] == "screen mode id" || part[0] == "StartFullScreen")
					screen = part[0] + " " + part[2];
			}
			Form session = new Form();
			session.Text = "Remote Desktop - " + address;
			session.ClientSize = new Size(360, 80);
			Label label = new Label();
			label.Dock = DockStyle.Fill;
			label.Text = "Remote desktop " + address + ":" + port + "\r\n(" + screen + ")\r\nClose this window to end the session.";
			session.Controls.Add(label);
			Console.WriteLine("cetsc: connecting to " + address + ":" + port + " (" + screen + ")");
			Application.Run(session);
		}
	}
}
