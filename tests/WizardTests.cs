/*
 * These tests drive the connection wizard end to end: most first save a connection through the
 * form with SaveConnection, then start the wizard again with -e, -d or -s and check the registry
 * values or client process it leaves behind. Every test works on the same machine-wide Connections
 * key, so they share one xUnit collection and never run in parallel with each other.
 */
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using VDMConWiz;
using Xunit;

namespace VDM.Tests
{
	[Collection("programs")]
	public class WizardTests
	{
		/// <summary>
		/// The full root name is what Registry.GetValue needs; the checks that use
		/// Registry.LocalMachine spell out the same path without the root.
		/// </summary>
		public const string CONNECTIONS = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WBT\Clients\Registration\VDM\Connections";

		internal static Ui NewWizard(params string[] args)
		{
			Ui ui = new Ui(delegate { return new VDMwizard(args); });
			// Ended is tested first because a wizard that quits before showing its form would
			// otherwise never meet the visibility check.
			Ui.Until(delegate { return ui.Ended || ui.Form.IsHandleCreated && Ui.On(ui.Form, delegate { return ui.Form.Visible; }); }, "the wizard");
			return ui;
		}

		/// <summary>A new connection for alice, filled in and saved with OK.</summary>
		internal static void SaveConnection(string name, string server, string brokerVersion, string password = "secret1")
		{
			Ui ui = NewWizard();
			Form f = ui.Form;
			Ui.SetText(f, "textBoxConnName", name);
			Ui.SetText(f, "textBoxServer", server);
			Ui.SetText(f, "textBoxUsername", "alice");
			Ui.SetText(f, "textBoxPassword", password);
			Ui.SetText(f, "textBoxDomain", "CORP");
			Ui.SetText(f, "comboBoxBrokerVersion", brokerVersion);
			Ui.On(f, delegate
			{
				Ui.Find<CheckBox>(f, "checkBoxSecure").Checked = false;
				Ui.Find<ComboBox>(f, "comboBoxScreen").SelectedIndex = 1;
				Ui.Find<RadioButton>(f, "radioButtonExit").Checked = true;
				Ui.Find<CheckBox>(f, "checkBoxSessionBar").Checked = true;
			});
			Ui.Click(f, "buttonOK");
			Ui.Until(delegate { return ui.Ended; }, "the wizard to close after OK");
		}

		[Fact]
		public void SavedConnectionIsWhatEditLoads()
		{
			SaveConnection("Office", "http://127.0.0.1:8080", "4.6", "密码1");   // encoded past 16 bits
			// Saving writes a start command that reopens the wizard with -s and the quoted
			// connection name.
			Assert.Equal("-s \"Office\"", Registry.GetValue(CONNECTIONS + @"\Office", "StartCmdLineArgs", null));
			Assert.Equal("VDMConWiz.exe", Registry.GetValue(CONNECTIONS + @"\Office", "StartExe", null));

			// The connection name is the subkey name, which is why -e takes it and why the name
			// box below stays disabled while editing.
			Ui edit = NewWizard("-e", "Office");
			Form f = edit.Form;
			Assert.Equal("http://127.0.0.1:8080", Ui.GetText(f, "textBoxServer"));
			Assert.Equal("alice", Ui.GetText(f, "textBoxUsername"));
			Assert.Equal("密码1", Ui.GetText(f, "textBoxPassword"));
			Assert.Equal("CORP", Ui.GetText(f, "textBoxDomain"));
			Assert.Equal("4.6", Ui.GetText(f, "comboBoxBrokerVersion"));
			Assert.False(Ui.On(f, delegate { return Ui.Find<Control>(f, "textBoxConnName").Enabled; }));
			Assert.Equal(1, Ui.On(f, delegate { return Ui.Find<ComboBox>(f, "comboBoxScreen").SelectedIndex; }));
			Assert.True(Ui.On(f, delegate { return Ui.Find<RadioButton>(f, "radioButtonExit").Checked; }));
			Assert.True(Ui.On(f, delegate { return Ui.Find<CheckBox>(f, "checkBoxSessionBar").Checked; }));

			// OK saves what is edited.
			Ui.SetText(f, "textBoxUsername", "bob");
			Ui.Click(f, "buttonOK");
			Ui.Until(delegate { return edit.Ended; }, "the wizard to close after OK");
			// Edited fields land in a settings subkey under the connection, not on the connection
			// key itself.
			Assert.Equal("bob", Registry.GetValue(CONNECTIONS + @"\Office\settings", "username", null));
		}

		[Fact]
		public void DeleteRemovesTheConnectionAndExits()
		{
			SaveConnection("Gone", "http://127.0.0.1:8080", "4.6");
			Ui delete = NewWizard("-d", "Gone");
			Ui.Until(delegate { return delete.Ended; }, "the wizard to exit");
			Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WBT\Clients\Registration\VDM\Connections\Gone"));
		}

		[Fact]
		public void StartRunsTheClientWithTheConnectionsKeyAndWaitsForIt()
		{
			// An empty server is enough here, since only the client process's command line is
			// checked.
			SaveConnection("Started", "", "4.6");
			Thread wizard = new Thread(delegate () { new VDMwizard(new string[] { "-s", "Started" }); });
			wizard.Start();
			string client = "VDMclient.exe " + CONNECTIONS + @"\Started";
			Ui.Until(delegate { return Ui.Processes(client).Length == 1; }, "the client");
			Assert.True(wizard.IsAlive);   // waits for the client to end
			Ui.Kill(client);
			// The 30 second bound makes a wizard that never exits fail the test instead of hanging
			// the run.
			Assert.True(wizard.Join(30000), "the wizard did not exit after the client");
		}

		[Fact]
		public void EmptyNameAndUnknownConnectionAreRefused()
		{
			SaveConnection("Kept", "http://127.0.0.1:8080", "4.6");
			// This list of connection names is taken now so the refused OK can be shown to add no
			// key.
			string saved = string.Join(",", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WBT\Clients\Registration\VDM\Connections").GetSubKeyNames());
			Ui ui = NewWizard();
			Ui.Click(ui.Form, "buttonOK");
			Ui.Answer("Error: Connection name cannot be empty.", null);
			Assert.False(ui.Ended);
			Assert.Equal(saved, string.Join(",", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\WBT\Clients\Registration\VDM\Connections").GetSubKeyNames()));
			Ui.Click(ui.Form, "buttonCancel");

			// Deleting a name that has no key reports an error, and the wizard still exits once it
			// is answered.
			Thread delete = new Thread(delegate () { new VDMwizard(new string[] { "-d", "Unknown" }); });
			delete.Start();
			Ui.Answer("Error: Cannot delete connection from registry", null);
			Assert.True(delete.Join(30000), "the wizard did not exit");
		}
	}
}
