using System.Windows.Forms;
using Microsoft.Win32;
using VDMConWiz;
using Xunit;

namespace VDM.Tests
{
	[Collection("programs")]
	public class WizardTests
	{
		const string CONNECTIONS = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\WBT\Clients\Registration\VDM\Connections";

		static Ui NewWizard(params string[] args)
		{
			Ui ui = new Ui(delegate { return new VDMwizard(args); });
			Ui.Until(delegate { return ui.Ended || ui.Form.IsHandleCreated && Ui.On(ui.Form, delegate { return ui.Form.Visible; }); }, "the wizard");
			return ui;
		}

		static Ui SaveConnection(string name)
		{
			Ui ui = NewWizard();
			Form f = ui.Form;
			Ui.SetText(f, "textBoxConnName", name);
			Ui.SetText(f, "textBoxServer", "http://127.0.0.1:8080");
			Ui.SetText(f, "textBoxUsername", "alice");
			Ui.SetText(f, "textBoxPassword", "secret1");
			Ui.SetText(f, "textBoxDomain", "CORP");
			Ui.On(f, delegate
			{
				Ui.Find<ComboBox>(f, "comboBoxScreen").SelectedIndex = 1;
				Ui.Find<RadioButton>(f, "radioButtonExit").Checked = true;
				Ui.Find<CheckBox>(f, "checkBoxSessionBar").Checked = true;
			});
			Ui.Click(f, "buttonOK");
			Ui.Until(delegate { return ui.Ended; }, "the wizard to close after OK");
			return ui;
		}

		[Fact]
		public void SavedConnectionIsWhatEditLoads()
		{
			SaveConnection("Office");
			Assert.Equal("-s \"Office\"", Registry.GetValue(CONNECTIONS + @"\Office", "StartCmdLineArgs", null));

			Ui edit = NewWizard("-e", "Office");
			Form f = edit.Form;
			Assert.Equal("http://127.0.0.1:8080", Ui.GetText(f, "textBoxServer"));
			Assert.Equal("alice", Ui.GetText(f, "textBoxUsername"));
			Assert.Equal("secret1", Ui.GetText(f, "textBoxPassword"));
			Assert.Equal("CORP", Ui.GetText(f, "textBoxDomain"));
			Assert.Equal("4.6", Ui.GetText(f, "textBoxBrokerVersion"));
			Assert.False(Ui.On(f, delegate { return Ui.Find<Control>(f, "textBoxConnName").Enabled; }));
			Assert.Equal(1, Ui.On(f, delegate { return Ui.Find<ComboBox>(f, "comboBoxScreen").SelectedIndex; }));
			Assert.True(Ui.On(f, delegate { return Ui.Find<RadioButton>(f, "radioButtonExit").Checked; }));
			Assert.True(Ui.On(f, delegate { return Ui.Find<CheckBox>(f, "checkBoxSessionBar").Checked; }));
			Ui.Click(f, "buttonCancel");
		}
	}
}
