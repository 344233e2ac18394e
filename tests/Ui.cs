using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Technolog;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// Runs the program's windows on their own threads, as a user would meet them: message boxes
	/// are answered (OK, or Answer) and their text kept in Messages.
	/// </summary>
	static class Ui
	{
		public static readonly List<string> Messages = new List<string>();
		public static DialogResult Answer = DialogResult.OK;
		private static readonly Dictionary<string, byte[]> data = new Dictionary<string, byte[]>();

		static Ui()
		{
			// the shipped files, not their copies beside the exe, which an aborted run may have left changed
			foreach (string f in new[] { Program.settingsFile, Program.localProfileSettingsFile })
				data[f] = File.ReadAllBytes(System.IO.Path.Combine(Program.exePath, "../../../../002_Technolog/data", System.IO.Path.GetFileName(f.Replace('\\', '/'))));
			new Thread(Watch) { IsBackground = true }.Start();
		}

		/// <summary>
		/// Puts the shipped settings back and clears the program's state between tests.
		/// </summary>
		public static void Reset()
		{
			foreach (var kv in data) File.WriteAllBytes(kv.Key.Replace('\\', '/'), kv.Value);
			Program.AdmMode = false;
			Program.CustomTitle = null;
			Program.CurrentTestSet = null;
			MainForm.Instance = null;
			Answer = DialogResult.OK;
			lock (Messages) Messages.Clear();
		}

		public static string Path(string relative)
		{
			return System.IO.Path.Combine(Program.exePath, relative);
		}

		private static void Watch()
		{
			while (true)
			{
				Thread.Sleep(100);
				try
				{
					foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
					{
						if (!f.GetType().FullName.Contains("MessageBox") || !f.Visible || f.Tag as string == "answered") continue;
						f.Tag = "answered";
						string text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string;
						lock (Messages) Messages.Add(text ?? f.Text);
						f.BeginInvoke(new Action(() => f.DialogResult = Answer));
					}
				}
				catch (InvalidOperationException) { }
			}
		}

		/// <summary>
		/// Starts Program.Main on a UI thread of its own.
		/// </summary>
		public static Thread Main(params string[] args)
		{
			MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
			Thread t = new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true };
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			return t;
		}

		/// <summary>
		/// Runs a form on a UI thread of its own and waits until it is shown.
		/// </summary>
		public static T Show<T>(Func<T> create) where T : Form
		{
			T form = null;
			Thread t = new Thread(() => { form = create(); Application.Run(form); }) { IsBackground = true };
			t.SetApartmentState(ApartmentState.STA);
			t.Start();
			WaitFor(() => form != null && form.IsHandleCreated && form.Visible);
			return form;
		}

		/// <summary>
		/// Waits for the main window of the program started by Main.
		/// </summary>
		public static MainForm WaitMain()
		{
			WaitFor(() => MainForm.Instance != null && MainForm.Instance.IsHandleCreated && MainForm.Instance.Visible);
			return MainForm.Instance;
		}

		/// <summary>
		/// Ticks only the named tests, as the user does, and starts the run.
		/// </summary>
		public static void Start(MainForm main, params string[] tests)
		{
			On(main, () =>
			{
				foreach (Control box in Field<FlowLayoutPanel>(main, "testsPanel").Controls)
					((CheckBox)box.Controls[0].Controls[0]).Checked = tests.Length == 0 || tests.Contains(box.Text);
				Field<ToolStripButton>(main, "btnStart").PerformClick();
			});
		}

		/// <summary>
		/// Waits for the run to end; returns the status line.
		/// </summary>
		public static string WaitRunEnd(MainForm main, int timeoutMs = 60000)
		{
			WaitFor(() => On(main, () => Field<ToolStripButton>(main, "btnStart").Enabled), timeoutMs);
			return On(main, () => Field<ToolStripStatusLabel>(main, "lblRun").Text);
		}

		/// <summary>
		/// The state shown for the named test.
		/// </summary>
		public static string State(MainForm main, string test)
		{
			return On(main, () => Field<Dictionary<Test, Label>>(main, "stateLabels").Single(kv => kv.Key.Name == test).Value.Text);
		}

		public static Form WaitForm(Func<Form, bool> match)
		{
			Form found = null;
			WaitFor(() => (found = Application.OpenForms.Cast<Form>().ToArray().FirstOrDefault(f => f.Visible && match(f))) != null);
			return found;
		}

		public static void WaitFor(Func<bool> condition, int timeoutMs = 20000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!condition())
			{
				if (DateTime.Now > end) throw new TimeoutException("condition not met in time");
				Thread.Sleep(50);
			}
		}

		public static string[] MessagesShown()
		{
			lock (Messages) return Messages.ToArray();
		}

		/// <summary>
		/// Runs code on the form's thread and returns its result; exceptions come back to the caller.
		/// </summary>
		public static R On<R>(Control c, Func<R> f)
		{
			R result = default(R);
			Exception error = null;
			c.Invoke(new Action(() => { try { result = f(); } catch (Exception e) { error = e; } }));
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
			return result;
		}

		public static void On(Control c, Action a)
		{
			On(c, () => { a(); return 0; });
		}

		public static T Field<T>(object obj, string name)
		{
			return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
		}

		public static void Call(object obj, string name, params object[] args)
		{
			obj.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(obj, args);
		}

		/// <summary>
		/// The properties a property grid shows, as the user sees them.
		/// </summary>
		public static System.ComponentModel.PropertyDescriptorCollection Shown(PropertyGrid grid)
		{
			GridItem root = grid.SelectedGridItem;
			while (root.Parent != null) root = root.Parent;
			var items = new List<GridItem>();
			for (var queue = new Queue<GridItem>(new[] { root }); queue.Count > 0; )
				foreach (GridItem item in queue.Dequeue().GridItems)
				{
					queue.Enqueue(item);
					if (item.PropertyDescriptor != null) items.Add(item);
				}
			return new System.ComponentModel.PropertyDescriptorCollection(items.Select(i => i.PropertyDescriptor).ToArray());
		}

		public static void Close(Form f)
		{
			On(f, () => f.Close());
			if (f == MainForm.Instance) MainForm.Instance = null;
		}
	}
}
