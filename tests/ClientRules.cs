/*
 * Checks the narrower rules the jobs rest on: the XML client's escaping, cookie handling and
 * retries against a bare HttpListener; the .rdp and ini text for each RDP version, screen mode and
 * bar setting; log-off modes when the last session ends; how broker versions are shown and stored;
 * and the errors reported for a missing file, a silent server, another user's desktop and a lost
 * session. Private members are reached through reflection by name, so renaming them breaks these
 * tests.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VDMClient;
using Xunit;

namespace VDM.Tests
{
	/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
	[Collection("programs")]
	public class ClientRules : Client
	{
		const string LIST = "Available Connections";

		[Fact]
		public void XmlClientEscapesAmpersandsKeepsTheCookieAndGivesUpAfterThreeTries()
		{
			HttpListener server = new HttpListener();
			string url = "http://127.0.0.1:" + FreePort() + "/Broker/XML?Site=A";
			server.Prefixes.Add(url.Substring(0, url.Length - "Broker/XML?Site=A".Length));
			server.Start();
			string cookieSent = null, pathSent = null;
			int failures = 0;
			// Requests are answered in order. The first records the path, sets a cookie and
			// returns a bare ampersand, the second records the Cookie header, and the last three
			// answer 500. That makes one request each for the first two resolves and three tries
			// for the third.
			Thread serving = new Thread(delegate ()
			{
				for (int request = 0; request < 5; request++)
				{
					HttpListenerContext c = server.GetContext();
					byte[] body = new byte[0];
					if (request == 0)
					{
						pathSent = c.Request.RawUrl;
						c.Response.Headers.Add("Set-Cookie", "S=1; Path=/broker");
						body = System.Text.Encoding.UTF8.GetBytes("<a>x & y &amp; z</a>");
					}
					else if (request == 1)
						cookieSent = c.Request.Headers["Cookie"];
					else
					{
						failures++;
						c.Response.StatusCode = 500;
					}
					c.Response.OutputStream.Write(body, 0, body.Length);
					c.Response.Close();
				}
			});
			serving.Start();
			try
			{
				XMLclient xcl = new XMLclient();
				Assert.Equal("<a>x &amp; y &amp; z</a>", xcl.resolve(url, "<broker/>"));
				Assert.Equal("/Broker/XML?Site=A", pathSent);   // the address as given
				xcl.resolve(url, "<broker/>");
				// The whole Set-Cookie value, Path attribute included, must come back as the next
				// request's Cookie header.
				Assert.Equal("S=1; Path=/broker", cookieSent);
				Exception e = Assert.ThrowsAny<Exception>(delegate { xcl.resolve(url, "<broker/>"); });
				Assert.StartsWith("Failed to resolve", e.Message);
				Assert.Equal(3, failures);
			}
			finally
			{
				server.Close();
			}
		}

		/// <summary>The .rdp file and the filler's ini that Connect writes for these settings.</summary>
		static string[] RdpFiles(Form main, Form list, string rdpVersion, int screenMode, string hideRDPbar)
		{
			// Deleting first keeps a read after the wait from picking up a file left by an earlier
			// call.
			File.Delete("/rdpconn_0.rdp");
			// BeginInvoke queues this on the list's thread, so this thread stays free to wait for
			// the RDP process.
			list.BeginInvoke((Action)delegate
			{
				VDMclientForm client = (VDMclientForm)main;
				client.RDPVersion = rdpVersion;
				client.LI_Default.ScreenMode = screenMode;
				client.hideRDPbar = hideRDPbar;
				ConnectionDetails desktop = new ConnectionDetails();
				desktop.server = "localhost";
				desktop.port = "3389";
				desktop.username = "alice";
				desktop.password = "secret1";
				desktop.domain = "CORP";
				typeof(VDMConnListForm).GetMethod("writeRDPconnFileAndLaunch", BindingFlags.NonPublic | BindingFlags.Instance)
					.Invoke(list, new object[] { desktop });
			});
			Ui.Until(delegate { return Ui.Processes("cetsc.exe rdpconn_0.rdp").Length == 1; }, "the RDP client");
			string[] files = new string[] { File.ReadAllText("/rdpconn_0.rdp"), File.ReadAllText("/hpboxfiller.ini") };
			// Line ends become \n so the asserts hold whatever Environment.NewLine is.
			files[0] = files[0].Replace(Environment.NewLine, "\n");
			files[1] = files[1].Replace(Environment.NewLine, "\n");
			Ui.Kill("cetsc.exe");
			return files;
		}

		[Fact]
		public void RdpFileFollowsTheRdpVersionScreenModeAndSessionBar()
		{
			Broker(DATA);
			Form main = LogIn("alice", "secret1");
			Form list = Ui.Open(LIST);
			// Stopped, the status timer leaves the filler's ini in place.
			Ui.On(list, delegate { ((System.Windows.Forms.Timer)typeof(VDMConnListForm).GetField("timerConnectionStatus", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list)).Enabled = false; });

			// For 6.0, ScreenMode 0 gives screen mode id 2, mode 1 gives id 1, and mode 2 gives id
			// 2 plus span monitors. A hideRDPbar of true turns the bar value from 1 to 0, and the
			// ini carries the domain-qualified user and the password.
			string[] files = RdpFiles(main, list, "6.0", 0, "false");
			Assert.Contains("full address:s:localhost\nserver port:i:3389", files[0]);
			Assert.Contains("screen mode id:i:2", files[0]);
			Assert.DoesNotContain("span monitors", files[0]);
			Assert.Contains("DisplayConnectionBar:i:1", files[0]);
			Assert.Equal("username=CORP\\alice\npassword=secret1\napptitle=Remote Desktop Connection\nappversion=6.0\n", files[1]);

			files = RdpFiles(main, list, "6.0", 1, "true");
			Assert.Contains("screen mode id:i:1", files[0]);
			Assert.Contains("DisplayConnectionBar:i:0", files[0]);

			files = RdpFiles(main, list, "6.0", 2, "false");
			Assert.Contains("screen mode id:i:2\nspan monitors:i:1", files[0]);

			// Version 5.5 uses other key names, and its ini holds only the window title and the
			// version, with no user or password.
			files = RdpFiles(main, list, "5.5", 0, "true");
			Assert.Contains("ServerName:s:localhost\nMCSPort:i:3389", files[0]);
			Assert.Contains("StartFullScreen:i:1", files[0]);
			Assert.Contains("BBarEnabled:i:0", files[0]);
			Assert.Contains("UserName:s:alice\nDomain:s:CORP", files[0]);
			Assert.Equal("apptitle=Remote Desktop Connection Security Warning\nappversion=5.0\n", files[1]);

			files = RdpFiles(main, list, "5.5", 1, "false");
			Assert.Contains("StartFullScreen:i:0", files[0]);
			Assert.Contains("BBarEnabled:i:1", files[0]);
		}

		/// <summary>
		/// Sets the log-off mode, connects row 0 and then kills the RDP process, so the only
		/// session ends.
		/// </summary>
		static void SessionEnds(Form main, Form list, int logoffMode)
		{
			Ui.On(main, delegate { ((VDMclientForm)main).LI_Default.LogoffMode = logoffMode; });
			Connect(list, 0);
			Ui.Until(delegate { return Status(list, 0) == "Connected"; }, "Connected");
			Ui.Kill("cetsc.exe");
		}

		[Fact]
		public void LastSessionEndLogsOutOrExitsByLogoffMode()
		{
			Broker(DATA);
			Form main = LogIn("alice", "secret1");
			SessionEnds(main, Ui.Open(LIST), 1);
			WaitFor(main, "panelUserLogin");   // logged out: the locked client connects again

			Ui.Click(main, "buttonNext");
			SessionEnds(main, Ui.Open(LIST), 2);
			Ui.Until(delegate { return main.IsDisposed; }, "the client to exit");
		}

		[Fact]
		public void BrokerVersionIsShownAndStoredOneStepApartForTheOldest()
		{
			// A stored 2.0 shows as 2.1, and saving 2.1 stores 2.0, so the oldest version sits one
			// step lower in the registry than on screen. An unknown version, 5.0 here, is stored
			// as 1.0.
			Registry.SetValue(SETTINGS, "brokerVersion", "2.0");
			Form main = Start();
			Ui.Click(main, "buttonSettings");
			Form settings = Ui.Open("Client Settings");
			Assert.Equal("2.1", Ui.GetText(settings, "comboBoxBrokerVersion"));
			Ui.SetText(settings, "comboBoxBrokerVersion", "5.0");
			Ui.Click(settings, "buttonOK");
			Ui.Until(delegate { return "1.0".Equals(Registry.GetValue(SETTINGS, "brokerVersion", null)); }, "an unknown version stored as 1.0");

			WizardTests.SaveConnection("Old", "", "2.1");
			Assert.Equal("2.0", Registry.GetValue(WizardTests.CONNECTIONS + @"\Old\settings", "brokerVersion", null));
			Assert.Equal("2.1", Ui.GetText(WizardTests.NewWizard("-e", "Old").Form, "comboBoxBrokerVersion"));
			WizardTests.SaveConnection("Odd", "", "5.0");
			Assert.Equal("1.0", Registry.GetValue(WizardTests.CONNECTIONS + @"\Odd\settings", "brokerVersion", null));
		}

		[Fact]
		public void MissingSettingsFileAndSilentBrokerAreReported()
		{
			Ui missing = new Ui(delegate { return new VDMclientForm(new string[] { "-f", "/no/such/settings.txt" }); });
			Assert.Contains("doesn't exist", Ui.Answer("/no/such/settings.txt", null));
			Assert.Equal("", Ui.GetText(missing.Form, "textBoxServer"));
			Ui.CloseAll();

			// Broker is not called here, so nothing listens on Server's port.
			Next();   // no broker on this port
			Assert.Contains("No response from server", Ui.Answer("Failed to resolve", null));
		}

		[Fact]
		public void BrokerRefusesAnotherUsersDesktopAndASessionNotLoggedIn()
		{
			Broker(DATA);
			Form main = LogIn("alice", "secret1");
			Form list = Ui.Open(LIST);
			// The broker matches a desktop on both its id and the session's user, so d3 under this
			// session is not found and the answer is DESKTOP_NOT_FOUND.
			Ui.On(main, delegate { ((ConnectionInfo)((VDMclientForm)main).ConnList[0]).connID = "d3"; });   // bob's
			Connect(list, 0);
			Assert.Contains("DESKTOP_NOT_FOUND", Ui.Answer("DESKTOP_NOT_FOUND", null));

			// Without a cookie the broker finds no session and makes a new one with no user, so it
			// answers NOT_AUTHENTICATED, and the client must then close the list.
			Ui.On(main, delegate { ((VDMclientForm)main).XCL.cookie = null; });   // a new session
			Connect(list, 1);
			Ui.Answer("Not Authenticated", null);
			Ui.Until(delegate { return list.IsDisposed; }, "the list to close");
		}
	}
}
