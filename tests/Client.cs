using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Win32;
using VDMClient;
using Xunit;

namespace VDM.Tests
{
	/// <summary>
	/// A broker stand-in on a free loopback port and the client's forms, as a user starts them;
	/// what a test started goes when it ends.
	/// </summary>
	[Collection("programs")]
	public class Client : IDisposable
	{
		public const string SETTINGS = @"HKEY_LOCAL_MACHINE\Software\IXVEVO\WBT\VDMClient";
		/// <summary>
		/// Lines in the format BrokerData reads: two domains, one user with a password, one whose
		/// password carries the expired flag, and three desktops as id;name;user;address;port. The
		/// first two desktops (ports 3389 and 3390) belong to the first user and the third (3391)
		/// to the second.
		/// </summary>
		public const string DATA = "domain=CORP\ndomain=LAB\nuser=alice;secret1\nuser=bob;oldpass1;expired\n" +
			"desktop=d1;Alice Desktop;alice;localhost;3389\ndesktop=d2;Alice Lab;alice;localhost;3390\ndesktop=d3;Bob Desktop;bob;localhost;3391\n";

		public string Server;
		Process broker;
		string dataFile = Path.GetTempFileName();
		string settingsFile = Path.GetTempFileName();

		public Client()
		{
			Ui.Ready();
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\IXVEVO\WBT\VDMClient", false);
			Server = "http://127.0.0.1:" + FreePort();
		}

		/// <summary>
		/// Port 0 lets the system pick an unused loopback port. The listener stops at once, so
		/// nothing holds the port until the broker binds it.
		/// </summary>
		public static int FreePort()
		{
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			int port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			return port;
		}

		public void Broker(string data)
		{
			File.WriteAllText(dataFile, data);
			broker = Ui.Mono("Broker.exe", Server.Substring(Server.LastIndexOf(':') + 1) + " " + dataFile);
			Ui.Until(delegate
			{
				// A connect that succeeds means the broker's listener is up, and a SocketException
				// means it is not yet.
				try { new TcpClient("127.0.0.1", int.Parse(Server.Substring(Server.LastIndexOf(':') + 1))).Close(); return true; }
				catch (SocketException) { return false; }
			}, "the broker");
		}

		public void Dispose()
		{
			// Closing the list must not connect again.
			foreach (Form f in Ui.OpenForms())
				if (f is VDMclientForm && !f.IsDisposed)
					Ui.On(f, delegate
					{
						// The private field is reached by its name, so renaming locked in
						// VDMclientForm breaks the cleanup of every test.
						typeof(VDMclientForm).GetField("locked", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(f, false);
						((VDMclientForm)f).LI_Default.AutoLogin = false;
					});
			try
			{
				Ui.CloseAll();
			}
			finally
			{
				Ui.Kill("cetsc.exe");
				if (broker != null && !broker.HasExited)
					broker.Kill();
				File.Delete(dataFile);
				File.Delete(settingsFile);
			}
		}

		public static Form Start(params string[] args)
		{
			Ui ui = new Ui(delegate { return new VDMclientForm(args); });
			Ui.Until(delegate { return ui.Form.IsHandleCreated && Ui.On(ui.Form, delegate { return ui.Form.Visible; }); }, "the login window");
			return ui.Form;
		}

		/// <summary>The client started locked from a settings file holding lines.</summary>
		public Form StartFromFile(string lines)
		{
			File.WriteAllText(settingsFile, lines);
			return Start("-f", settingsFile);
		}

		public static bool Shows(Form form, string panel)
		{
			return Ui.On(form, delegate { return form.Enabled && Ui.Find<Panel>(form, panel).Visible; });
		}

		/// <summary>Waits for the screen that panel shows, with its Login button.</summary>
		public static void WaitFor(Form form, string panel)
		{
			// The button reads Login on these screens and Next > on the first one, so its text
			// tells them apart.
			Ui.Until(delegate { return Shows(form, panel) && Ui.GetText(form, "buttonNext") == "Login"; }, panel);
		}

		/// <summary>From the first screen: the server, Next >, and the password screen.</summary>
		public Form Next()
		{
			Form main = Start();
			Ui.On(main, delegate { Ui.Find<CheckBox>(main, "checkBoxSecure").Checked = false; });
			Ui.SetText(main, "textBoxServer", Server);
			Ui.Click(main, "buttonNext");
			return main;
		}

		public Form LogIn(string user, string password)
		{
			Form main = StartFromFile("server=" + Server + "\nusername=" + user + "\npassword=" + password + "\ndomain=CORP\n");
			WaitFor(main, "panelUserLogin");
			Ui.Click(main, "buttonNext");
			return main;
		}

		public static ListView Desktops(Form list)
		{
			return Ui.Find<ListView>(list, "listViewConnections");
		}

		public static string Status(Form list, int row)
		{
			return Ui.On(list, delegate { return Desktops(list).Items[row].SubItems[1].Text; });
		}

		public static void Connect(Form list, int row)
		{
			Ui.On(list, delegate { Desktops(list).Items[row].Selected = true; });
			Ui.Click(list, "buttonConnect");
		}
	}
}
