using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace VDM.Tests
{
	/// <summary>
	/// The tests share one registry, the device root and the screen, so they run one at a time,
	/// and what they leave there goes at the end.
	/// </summary>
	[CollectionDefinition("programs")]
	public class Programs : ICollectionFixture<Programs>, IDisposable
	{
		public void Dispose()
		{
			Directory.Delete(Ui.Registry, true);
			File.Delete("/rdpconn_0.rdp");
			File.Delete("/rdpconn_1.rdp");
			File.Delete("/hpboxfiller.ini");
		}
	}

	/// <summary>
	/// Runs a program's form on a UI thread of its own, as its Program.Main does, and reaches
	/// its controls by Name from the test thread.
	/// </summary>
	public class Ui
	{
		public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
		public static readonly string Registry = Path.Combine(Path.GetTempPath(), "vdm-tests-registry-" + Process.GetCurrentProcess().Id);

		static Ui()
		{
			// A registry of the tests' own, and the output folder as the working folder, as
			// the programs run from it; then the thin client's values, as its setup step writes them.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
			Environment.CurrentDirectory = OutDir;
			Mono("ThinClientSetup.exe", "Administrator").WaitForExit();
		}

		/// <summary>Runs the shared set-up above, once.</summary>
		public static void Ready() {}

		public static Process Mono(string exe, string args)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + args);
			info.UseShellExecute = false;
			info.WorkingDirectory = OutDir;
			return Process.Start(info);
		}

		Form form;
		Thread thread;
		ManualResetEvent ready = new ManualResetEvent(false);

		public Ui(Func<Form> create)
		{
			thread = new Thread(delegate ()
			{
				form = create();
				ready.Set();
				if (!form.IsDisposed)
					Application.Run(form);
			});
			thread.IsBackground = true;
			thread.Start();
			running.Add(this);
		}

		/// <summary>The form, once its constructor (which may ask something first) has returned.</summary>
		public Form Form
		{
			get
			{
				Assert.True(ready.WaitOne(30000), "the form was not created");
				return form;
			}
		}

		public bool Ended { get { return thread.Join(0); } }

		public static T Find<T>(Form form, string name) where T : Control
		{
			Control[] found = form.Controls.Find(name, true);
			Assert.True(found.Length == 1, "no control " + name + " in " + form.Name);
			return (T)found[0];
		}

		public static void On(Form form, Action action)
		{
			On(form, delegate { action(); return true; });
		}

		/// <summary>Runs get on the form's thread, failing (not hanging) when a dialog holds it.</summary>
		public static T On<T>(Form form, Func<T> get)
		{
			T result = default(T);
			Exception error = null;
			bool done = false;
			form.BeginInvoke((Action)delegate
			{
				try { result = get(); }
				catch (Exception e) { error = e; }
				done = true;
			});
			Until(delegate { return done; }, "the window's thread (" + Dialogs() + ")");
			if (error != null)
				throw new TargetInvocationException(error);
			return result;
		}

		static string Dialogs()
		{
			string shown = "";
			foreach (Form f in OpenForms())
				if (MessageText(f) != null)
					shown += MessageText(f) + "; ";
			return shown;
		}

		/// <summary>The text of a shown message box, or null for any other form.</summary>
		static string MessageText(Form f)
		{
			FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
			return text != null && f.Visible ? (string)text.GetValue(f) : null;
		}

		/// <summary>Clicks without waiting, as a click may open a dialog that waits for an answer.</summary>
		public static void Click(Form form, string button)
		{
			form.BeginInvoke((Action)delegate { Find<Button>(form, button).PerformClick(); });
		}

		/// <summary>Clicks into the control and types text on the X display, as a user does.</summary>
		public static void Type(Form form, string control, string text)
		{
			System.Drawing.Point at = On(form, delegate
			{
				Control c = Find<Control>(form, control);
				return c.PointToScreen(new System.Drawing.Point(c.Width / 2, c.Height / 2));
			});
			Process xdotool = Process.Start("xdotool", "mousemove " + at.X + " " + at.Y + " click 1 sleep 0.3 type " + text);
			xdotool.WaitForExit();
		}

		/// <summary>The ids of the running processes whose command line holds part.</summary>
		public static int[] Processes(string part)
		{
			System.Collections.Generic.List<int> found = new System.Collections.Generic.List<int>();
			foreach (string dir in Directory.GetDirectories("/proc"))
			{
				int pid;
				if (!int.TryParse(Path.GetFileName(dir), out pid))
					continue;
				try
				{
					if (File.ReadAllText(dir + "/cmdline").Replace('\0', ' ').Contains(part))
						found.Add(pid);
				}
				catch (IOException) {}
				catch (UnauthorizedAccessException) {}
			}
			return found.ToArray();
		}

		public static void Kill(string part)
		{
			foreach (int pid in Processes(part))
			{
				try { Process.GetProcessById(pid).Kill(); } catch (Exception) {}
			}
			Until(delegate { return Processes(part).Length == 0; }, part + " to end");
		}

		public static void SetText(Form form, string control, string text)
		{
			On(form, delegate { Find<Control>(form, control).Text = text; });
		}

		public static string GetText(Form form, string control)
		{
			return On(form, delegate { return Find<Control>(form, control).Text; });
		}

		public static void Until(Func<bool> done, string what)
		{
			DateTime end = DateTime.Now.AddSeconds(30);
			while (!done())
			{
				Assert.True(DateTime.Now < end, "timed out waiting for " + what);
				Thread.Sleep(100);
			}
		}

		public static Form[] OpenForms()
		{
			try
			{
				Form[] forms = new Form[Application.OpenForms.Count];
				((System.Collections.ICollection)Application.OpenForms).CopyTo(forms, 0);
				return Array.FindAll(forms, delegate (Form f) { return !ended.Contains(f); });
			}
			catch (ArgumentException)
			{
				return OpenForms();   // the list changed while it was copied
			}
		}

		static System.Collections.Generic.List<Form> ended = new System.Collections.Generic.List<Form>();
		static System.Collections.Generic.List<Ui> running = new System.Collections.Generic.List<Ui>();

		/// <summary>
		/// Closes every window, the newest first, once no request is under way (a request ends
		/// in its window), and waits for the forms' threads to end.
		/// </summary>
		public static void CloseAll()
		{
			string unanswered = Dialogs();
			Until(delegate
			{
				bool busy = false;
				foreach (Form f in OpenForms())
				{
					if (MessageText(f) != null)
						f.BeginInvoke((Action)delegate { f.Close(); });
					busy |= f.Visible && f.GetType().Name == "ProgressForm";
				}
				return !busy;
			}, "the requests to end");
			// One at a time: closing the list shows the login window again.
			Form last;
			while ((last = Newest(true)) != null || (last = Newest(false)) != null)
			{
				Form f = last;
				try { f.BeginInvoke((Action)delegate { f.Close(); }); } catch (Exception) {}
				Until(delegate { return f.IsDisposed || !f.Visible || running.TrueForAll(delegate (Ui ui) { return ui.Ended; }); }, "the window " + f.Text + " to close");
				if (!f.IsDisposed && running.TrueForAll(delegate (Ui ui) { return ui.Ended; }))
					break;
			}
			Until(delegate { return running.TrueForAll(delegate (Ui ui) { return ui.Ended; }); }, "the windows to close");
			running.Clear();
			// Forms whose thread ended with another form (the list when the client exits) stay listed.
			ended.AddRange(OpenForms());
			Assert.True(unanswered == "", "unexpected message: " + unanswered);
		}

		/// <summary>The newest open form that is shown (or else one that is hidden), or null.</summary>
		static Form Newest(bool shown)
		{
			Form[] forms = OpenForms();
			for (int i = forms.Length - 1; i >= 0; i--)
				if (!forms[i].IsDisposed && forms[i].Visible == shown && (shown || forms[i].GetType().Name.StartsWith("VDM")))
					return forms[i];
			return null;
		}

		/// <summary>
		/// Waits for the message box whose text holds part, answers it with the button of that
		/// text (or closes it when button is null) and returns its whole text.
		/// </summary>
		public static string Answer(string part, string button)
		{
			Form box = null;
			string text = null;
			Until(delegate
			{
				foreach (Form f in OpenForms())
				{
					if (MessageText(f) != null && MessageText(f).Contains(part))
					{
						box = f;
						text = MessageText(f);
					}
				}
				return box != null;
			}, "a message box saying " + part);
			On(box, delegate
			{
				foreach (Control c in box.Controls)
					if (button != null && c is Button && c.Text == button)
					{
						((Button)c).PerformClick();
						return;
					}
				box.Close();
			});
			return text;
		}

		/// <summary>Waits for the open form whose Text is title.</summary>
		public static Form Open(string title)
		{
			Form found = null;
			Until(delegate
			{
				foreach (Form f in OpenForms())
					if (f.Text == title && f.Visible)
						found = f;
				return found != null;
			}, "the window " + title);
			return found;
		}
	}
}
