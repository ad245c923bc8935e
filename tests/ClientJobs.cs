/*
 * Drives the client through whole user tasks: starting from registry defaults, a settings file or
 * a saved connection, then the password, disclaimer and expired-password screens, listing and
 * connecting to desktops, logging out, the settings dialog and automatic login. A test that needs
 * a server calls Broker with DATA first, sometimes with a disclaimer or screen line put in front
 * or another user and desktop appended. Tests share the registry and fixed files such as
 * /rdpconn_0.rdp, so they sit in one xUnit collection, whose tests do not run in parallel.
 */
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using VDMClient;
using Xunit;

namespace VDM.Tests
{
	/// <summary>The client's jobs, one test each, as a user does them.</summary>
	[Collection("programs")]
	public class ClientJobs : Client
	{
		const string USERS = @"HKEY_LOCAL_MACHINE\Software\IXVEVO\WBT\USERS";
		const string LIST = "Available Connections";

		/// <summary>
		/// Values written under SETTINGS before Start must appear in the login form's boxes, with
		/// the password written in its encoded form and shown as plain text.
		/// </summary>
		[Fact]
		public void StartsFromTheRegistryDefaults()
		{
			Registry.SetValue(SETTINGS, "server", Server);
			Registry.SetValue(SETTINGS, "username", "alice");
			Registry.SetValue(SETTINGS, "password", "\u00e6\u012f\u018c\u023a\u025e\u032c\u0188");   // secret1, encoded
			Registry.SetValue(SETTINGS, "domain", "CORP");
			Registry.SetValue(SETTINGS, "proxy", "127.0.0.1:3128");
			Registry.SetValue(SETTINGS, "useIEproxy", "true");
			Form main = Start();
			Assert.Equal("", ((VDMclientForm)main).LI_Default.proxyAddress);   // the system's proxy, not the one typed
			Assert.Equal(Server, Ui.GetText(main, "textBoxServer"));
			Assert.Equal("alice", Ui.GetText(main, "textBoxUser"));
			Assert.Equal("secret1", Ui.GetText(main, "textBoxPass"));
			Assert.Equal("CORP", Ui.GetText(main, "comboBoxDomains"));
			Assert.True(Ui.On(main, delegate { return Ui.Find<Button>(main, "buttonSettings").Visible; }));
			Ui.CloseAll();

			// Settings is for the thin client's Administrator alone.
			Registry.SetValue(SETTINGS, "server", "");
			Registry.SetValue(USERS, "Current", "User");
			try
			{
				main = Start();
				Assert.False(Ui.On(main, delegate { return Ui.Find<Button>(main, "buttonSettings").Visible; }));
			}
			finally
			{
				// This is restored in finally, so that a failed assert does not leave later tests
				// running as a non-Administrator user.
				Registry.SetValue(USERS, "Current", "Administrator");
			}
		}

		[Fact]
		public void StartsLockedFromASettingsFile()
		{
			Broker(DATA);
			// Started with this file, the client reaches the broker's password screen without a
			// click and locks the server box and the Settings button.
			Form main = StartFromFile("server=" + Server + "\nusername=alice\npassword=secret1\ndomain=CORP\n");
			WaitFor(main, "panelUserLogin");
			Assert.Equal("alice", Ui.GetText(main, "textBoxUser"));
			Assert.False(Ui.On(main, delegate { return Ui.Find<TextBox>(main, "textBoxServer").Enabled; }));
			Assert.False(Ui.On(main, delegate { return Ui.Find<Button>(main, "buttonSettings").Visible; }));
			Ui.Type(main, "textBoxUser", "x");   // the window takes keys
			Ui.Until(delegate { return Ui.GetText(main, "textBoxUser").Contains("x"); }, "the typed key");
		}

		[Fact]
		public void StartsLockedFromASavedConnection()
		{
			Broker(DATA);
			WizardTests.SaveConnection("Locked", Server, "2.1", "密码1");
			// The argument is the saved connection's key under CONNECTIONS, and the client must
			// start locked from it, as it does from a settings file.
			Form main = Start(WizardTests.CONNECTIONS + @"\Locked");
			WaitFor(main, "panelUserLogin");
			Assert.Equal("alice", Ui.GetText(main, "textBoxUser"));
			Assert.Equal("密码1", Ui.GetText(main, "textBoxPass"));   // as the wizard saved it
			Assert.False(Ui.On(main, delegate { return Ui.Find<TextBox>(main, "textBoxServer").Enabled; }));
		}

		[Fact]
		public void NextShowsTheBrokersPasswordScreenAndBackReturns()
		{
			Broker(DATA);
			Form main = Next();
			WaitFor(main, "panelUserLogin");
			// The broker writes its domain values in file order, so the combo box must hold CORP
			// and then LAB, as in DATA.
			Assert.Equal(new object[] { "CORP", "LAB" }, Ui.On(main, delegate
			{
				ComboBox domains = Ui.Find<ComboBox>(main, "comboBoxDomains");
				object[] items = new object[domains.Items.Count];
				domains.Items.CopyTo(items, 0);
				return items;
			}));
			Assert.False(Ui.On(main, delegate { return Ui.Find<TextBox>(main, "textBoxServer").Enabled; }));

			Ui.Click(main, "buttonBack");
			Ui.Until(delegate { return Ui.GetText(main, "buttonNext") == "Next >" && !Shows(main, "panelUserLogin"); }, "the first screen");
			Assert.True(Ui.On(main, delegate { return Ui.Find<TextBox>(main, "textBoxServer").Enabled; }));
		}

		[Fact]
		public void SecurIdIsNotSupported()
		{
			// The screen line makes the broker's first screen securid-passcode, and the client
			// must report that it is not supported and then close.
			Broker("screen=securid-passcode\n" + DATA);
			Form main = Next();
			Ui.Answer("RSA SecurID feature is not supported", null);
			Ui.Until(delegate { return main.IsDisposed; }, "the client to close");
		}

		[Fact]
		public void DisclaimerWantsAgreeThenShowsThePasswordScreen()
		{
			Broker("disclaimer=Authorised use only\n" + DATA);
			Form main = Next();
			WaitFor(main, "panelDisclaimer");
			Assert.Equal("Authorised use only", Ui.GetText(main, "textBoxDisclaimer"));
			// Login with the box clear must bring up the accept message. Once the box is ticked,
			// the broker records acceptance in the session and answers with its password screen.
			Ui.Click(main, "buttonNext");
			Ui.Answer("You must accept the disclaimer to login!", null);

			Ui.On(main, delegate { Ui.Find<CheckBox>(main, "checkBoxAcceptDisc").Checked = true; });
			Ui.Click(main, "buttonNext");
			WaitFor(main, "panelUserLogin");
		}

		[Fact]
		public void PasswordLoginListsTheUsersDesktops()
		{
			Broker(DATA);
			// A wrong password makes the broker answer partial with an error param, and the client
			// must show that param's text.
			Form main = LogIn("alice", "wrong");
			Assert.Contains("Unknown user name or bad password.", Ui.Answer("bad password", null));

			WaitFor(main, "panelUserLogin");
			Ui.SetText(main, "textBoxPass", "secret1");
			Ui.Click(main, "buttonNext");
			Form list = Ui.Open(LIST);
			// DATA gives this user d1 and d2 and gives the third desktop to another user, so the
			// list holds two rows in file order.
			Assert.Equal(2, Ui.On(list, delegate { return Desktops(list).Items.Count; }));
			Assert.Equal("Alice Desktop", Ui.On(list, delegate { return Desktops(list).Items[0].Text; }));
			Assert.Equal("Alice Lab", Ui.On(list, delegate { return Desktops(list).Items[1].Text; }));
			Assert.Equal("Not Connected", Status(list, 0));
		}

		[Fact]
		public void ExpiredPasswordIsChangedThenLogsIn()
		{
			Broker(DATA);
			// The expired flag makes the broker answer with the expired-password screen, which the
			// client shows as a separate dialog.
			LogIn("bob", "oldpass1");
			Form change = Ui.Open("Your Password Expired!");
			Ui.SetText(change, "textBoxNewPass", "newpass2");
			Ui.SetText(change, "textBoxRetypePass", "newpass3");
			Ui.Click(change, "buttonOK");
			Ui.Answer("Password doesn't match!", null);

			Ui.SetText(change, "textBoxRetypePass", "newpass2");
			Ui.Click(change, "buttonOK");
			// On a match the broker stores the new password and clears the expired flag, so login
			// goes on to a list holding the second user's single desktop.
			Ui.Answer("Your password has been changed successfully!", null);
			Form list = Ui.Open(LIST);
			Assert.Equal("Bob Desktop", Ui.On(list, delegate { return Desktops(list).Items[0].Text; }));
		}

		[Fact]
		public void ConnectStartsTheRdpClientAndFollowsIt()
		{
			Broker(DATA);
			LogIn("alice", "secret1");
			Form list = Ui.Open(LIST);
			// Row 1 is d2 on port 3390. The asserts check that the RDP process started once with
			// the file at the root, and that the file holds that address and port.
			Connect(list, 1);
			Ui.Until(delegate { return Status(list, 1) == "Connected"; }, "Connected");
			Assert.Single(Ui.Processes("cetsc.exe rdpconn_1.rdp"));
			string rdp = File.ReadAllText("/rdpconn_1.rdp");
			Assert.Contains("full address:s:localhost", rdp);
			Assert.Contains("server port:i:3390", rdp);

			Ui.Kill("cetsc.exe");   // the session ends
			Ui.Until(delegate { return Status(list, 1) == "Not Connected"; }, "Not Connected");
			Assert.True(Ui.On(list, delegate { return list.Visible; }));   // log-off mode 0: the list stays
		}

		[Fact]
		public void LogoutReturnsToTheFirstScreenAndCtrlShiftQQuits()
		{
			Broker(DATA);
			// Logging out after an unlocked start must close the list and show the first screen
			// again.
			Form main = Next();
			WaitFor(main, "panelUserLogin");
			Ui.SetText(main, "textBoxUser", "alice");
			Ui.SetText(main, "textBoxPass", "secret1");
			Ui.Click(main, "buttonNext");
			Form list = Ui.Open(LIST);
			Ui.Click(list, "buttonLogout");
			Ui.Until(delegate { return list.IsDisposed && Ui.On(main, delegate { return main.Visible; }) && Ui.GetText(main, "buttonNext") == "Next >"; }, "the first screen");

			Ui.CloseAll();
			main = LogIn("alice", "secret1");
			list = Ui.Open(LIST);
			Ui.Click(list, "buttonLogout");
			WaitFor(main, "panelUserLogin");   // a locked client connects again at once

			Ui.Click(main, "buttonNext");
			list = Ui.Open(LIST);
			// The key handler is private, so it is invoked by name through reflection with
			// Control+Shift+Q, and the whole client must then close.
			Ui.On(list, delegate
			{
				typeof(VDMConnListForm).GetMethod("listViewConnections_KeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(list, new object[] { list, new KeyEventArgs(Keys.Control | Keys.Shift | Keys.Q) });
			});
			Ui.Until(delegate { return main.IsDisposed; }, "the client to quit");
		}

		[Fact]
		public void SettingsApplyAndOkWriteTheRegistryAndCancelWritesNothing()
		{
			// Apply is disabled when the dialog opens and again once it has written the values,
			// and by then the registry holds the password in its encoded form.
			Form main = Start();
			Ui.Click(main, "buttonSettings");
			Form settings = Ui.Open("Client Settings");
			Assert.False(Ui.On(settings, delegate { return Ui.Find<Button>(settings, "buttonApply").Enabled; }));
			Ui.SetText(settings, "textBoxServer", Server);
			Ui.SetText(settings, "textBoxUsername", "alice");
			Ui.SetText(settings, "textBoxPassword", "secret1");
			Ui.SetText(settings, "textBoxDomain", "CORP");
			Ui.Click(settings, "buttonApply");
			Ui.Until(delegate { return !Ui.On(settings, delegate { return Ui.Find<Button>(settings, "buttonApply").Enabled; }); }, "Apply");
			Assert.Equal(Server, Registry.GetValue(SETTINGS, "server", null));
			Assert.Equal("\u00e6\u012f\u018c\u023a\u025e\u032c\u0188", Registry.GetValue(SETTINGS, "password", null));
			Assert.Equal(Server, Ui.GetText(main, "textBoxServer"));   // the login window follows

			// Index 2 must be stored as the string 2 under ScreenMode. The non-ASCII password that
			// OK saves is checked after the restart below.
			Ui.On(settings, delegate { Ui.Find<ComboBox>(settings, "comboBoxScreen").SelectedIndex = 2; });
			Ui.SetText(settings, "textBoxPassword", "密码1");
			Ui.Click(settings, "buttonOK");
			Ui.Until(delegate { return !Ui.On(settings, delegate { return settings.Visible; }); }, "OK to close the settings");
			Assert.Equal("2", Registry.GetValue(SETTINGS, "ScreenMode", null));

			Ui.Click(main, "buttonSettings");
			settings = Ui.Open("Client Settings");
			Ui.SetText(settings, "textBoxUsername", "mallory");
			Ui.Click(settings, "buttonCancel");
			Ui.Until(delegate { return !Ui.On(settings, delegate { return settings.Visible; }); }, "Cancel to close the settings");
			Assert.Equal("alice", Registry.GetValue(SETTINGS, "username", null));

			Ui.CloseAll();
			main = Start();
			Assert.Equal("密码1", Ui.GetText(main, "textBoxPass"));   // as the settings saved it
		}

		[Fact]
		public void AutoLoginConnectsToTheSingleDesktopWithoutInput()
		{
			// One more user with a single desktop, d4 on port 3392, plus a disclaimer: with
			// autologin=true the client must reach the RDP client for d4 with no input at all.
			Broker("disclaimer=Authorised use only\n" + DATA + "user=carol;secret3\ndesktop=d4;Carol Desktop;carol;localhost;3392\n");
			StartFromFile("server=" + Server + "\nusername=carol\npassword=secret3\ndomain=CORP\nautologin=true\n");
			Ui.Until(delegate { return Ui.Processes("cetsc.exe rdpconn_0.rdp").Length == 1; }, "the RDP client");
			Assert.Contains("server port:i:3392", File.ReadAllText("/rdpconn_0.rdp"));
		}
	}
}
