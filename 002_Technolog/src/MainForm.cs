/*
 * Main window that shows a profile's tests and runs them. ShowTestSet builds one group box per
 * test of Program.CurrentTestSet, with an enable checkbox, a state label and a caption/control row
 * per visual step. It also hooks the set's callbacks, which post their UI work with BeginInvoke.
 * Start resets the tests, hands the set a fresh cancellation token and runs RunSequence on a
 * background thread. SequenceDone returns to the UI thread to set the status, optionally save a
 * report and re-enable the controls. The parameter pane edits the profile or one test in a
 * PropertyGrid and saves on every change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Galsanor.Utils;

namespace Technolog
{
	/// <summary>
	/// Главное окно: тесты профиля с их шагами, запуск и отмена проверки, параметры и настройки.
	/// </summary>
	public partial class MainForm : Form
	{
		/// <summary>
		/// Set by the constructor, so code holding no reference to the window can still reach it.
		/// </summary>
		public static MainForm Instance;

		private CancellationTokenSource cts;
		/// <summary>
		/// Both maps are filled by CreateTestBox and read by the callbacks. A callback for a test
		/// or step not shown by the current ShowTestSet throws KeyNotFoundException.
		/// </summary>
		private Dictionary<Test, Label> stateLabels = new Dictionary<Test, Label>();
		private Dictionary<VisualStep, Label> stepLabels = new Dictionary<VisualStep, Label>();
		/// <summary>
		/// Step controls whose height follows the panel height; testsPanel_Resize sizes them.
		/// </summary>
		private List<Control> matchVisible = new List<Control>();
		private EnumTypeConverter stateNames = new EnumTypeConverter(typeof(TestState));

		public MainForm()
		{
			Instance = this;
			InitializeComponent();
			// Leaves the right pane 340 px wide; FixedPanel.Panel2 keeps that width when the
			// window is resized.
			splitContainer.SplitterDistance = splitContainer.Width - 340;
			ShowTestSet();
		}

		/// <summary>
		/// Показывает тесты текущего профиля и их шаги
		/// </summary>
		private void ShowTestSet()
		{
			TestSet ts = Program.CurrentTestSet;
			testsPanel.Controls.Clear();
			stateLabels.Clear();
			stepLabels.Clear();
			matchVisible.Clear();
			cbParamsObject.Items.Clear();
			paramGrid.SelectedObject = null;
			// With no profile, Start stays disabled and the panel, list and grid stay empty.
			btnStart.Enabled = ts != null;

			UpdateTitle();
			if (ts == null) return;

			// the visual steps marshal through OwnerForm, so it is set before any of them is touched
			ts.OwnerForm = this;
			ts.OnTestStateChanged = OnTestStateChanged;
			ts.OnStepActive = OnStepActive;
			ts.OnStepLabelChanged = OnStepLabelChanged;

			testsPanel.SuspendLayout();
			foreach (Test test in ts.AllTests)
				testsPanel.Controls.Add(CreateTestBox(test));
			testsPanel.ResumeLayout();
			// Called directly so the new boxes get their width now, not at the next resize.
			testsPanel_Resize(null, null);

			cbParamsObject.Items.Add(new ParamsItem(ts, "Профиль: " + ts.Name));
			foreach (Test test in ts.AllTests)
				cbParamsObject.Items.Add(new ParamsItem(test, "Тест: " + test.Name));
			// Item 0 is the profile itself; selecting it fires SelectedIndexChanged, which fills
			// the grid.
			cbParamsObject.SelectedIndex = 0;
		}

		private void UpdateTitle()
		{
			TestSet ts = Program.CurrentTestSet;
			string title = Application.ProductName;
			if (!String.IsNullOrEmpty(Program.CustomTitle)) title += " - " + Program.CustomTitle;
			if (ts != null) title += String.Format(" - {0} ({1}) [{2}]", ts.Name, ts.TargetDeviceName, ts.ConnectionDisplayString);
			Text = title;
		}

		private Control CreateTestBox(Test test)
		{
			// Row 0 holds the checkbox and state label; each step appends a row. The table is
			// box.Controls[0], which testsPanel_Resize and SetRunning rely on.
			GroupBox box = new GroupBox() { Text = test.Name, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Tag = test };
			TableLayoutPanel tlp = new TableLayoutPanel() { ColumnCount = 2, RowCount = 1, AutoSize = true, Dock = DockStyle.Top, Location = new Point(6, 18) };
			tlp.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
			tlp.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

			CheckBox cb = new CheckBox() { Text = test.Description, Checked = test.Enabled, AutoSize = true };
			// Writes straight through to test.Enabled, which decides membership in EnabledTests
			// for the next run.
			cb.CheckedChanged += (s, e) => test.Enabled = cb.Checked;
			Label state = new Label() { AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
			stateLabels[test] = state;
			ShowState(test, test.State, null);
			tlp.Controls.Add(cb, 0, 0);
			tlp.Controls.Add(state, 1, 0);

			foreach (VisualStep step in test.Steps)
			{
				Label caption = new Label() { Text = step.Caption, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
				stepLabels[step] = caption;
				Control c = step.Control;
				if (!(c is Label)) c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
				if ((step as VSUserControl)?.HeightMode == UserControlHeightMode.MatchVisible) matchVisible.Add(c);
				// RowCount++ yields the old count, so the first step goes to row 1 after the
				// checkbox row.
				int row = tlp.RowCount++;
				tlp.Controls.Add(caption, 0, row);
				tlp.Controls.Add(c, 1, row);
			}
			box.Controls.Add(tlp);
			return box;
		}

		private void testsPanel_Resize(object sender, EventArgs e)
		{
			// Panel width 600 gives boxes 590 wide and tables 578. Equal minimum and maximum width
			// fix the width, while height 0 leaves the height free.
			int w = testsPanel.ClientSize.Width - 10;
			foreach (Control box in testsPanel.Controls)
			{
				box.MinimumSize = box.MaximumSize = new Size(w, 0);
				box.Controls[0].MinimumSize = box.Controls[0].MaximumSize = new Size(w - 12, 0);
			}
			foreach (Control c in matchVisible)
				c.Height = Math.Max(100, testsPanel.ClientSize.Height - 80);
		}

		private void ShowState(Test test, TestState state, string message)
		{
			Label l = stateLabels[test];
			// The text is the state's display name, followed by ": message" when a message is
			// given.
			l.Text = stateNames.ConvertToString(state) + (message != null ? ": " + message : "");
			switch (state)
			{
				// l.Parent.Parent is the group box (label, table, box), scrolled into view when
				// its test starts.
				case TestState.Executing: l.ForeColor = Color.Blue; testsPanel.ScrollControlIntoView(l.Parent.Parent); break;
				case TestState.Succeeded: l.ForeColor = Color.Green; break;
				case TestState.Failed: l.ForeColor = Color.Red; break;
				case TestState.Cancelled: l.ForeColor = Color.DarkOrange; break;
				default: l.ForeColor = SystemColors.ControlText; break;
			}
		}

		private void OnTestStateChanged(Test test, TestState state)
		{
			// BeginInvoke posts the update without making the test thread wait for the UI.
			BeginInvoke(new Action(() => ShowState(test, state, null)));
		}

		private void OnStepActive(Test test, VisualStep step, bool isActive)
		{
			BeginInvoke(new Action(() =>
			{
				Label l = stepLabels[step];
				l.Font = new Font(l.Font, isActive ? FontStyle.Bold : FontStyle.Regular);
			}));
		}

		private void OnStepLabelChanged(Test test, VisualStep step, string newCaption)
		{
			BeginInvoke(new Action(() => stepLabels[step].Text = newCaption));
		}

		#region Запуск и отмена
		/// <summary>
		/// Previous states and step visuals are cleared before the new run starts.
		/// </summary>
		private void btnStart_Click(object sender, EventArgs e)
		{
			TestSet ts = Program.CurrentTestSet;
			foreach (Test test in ts.AllTests)
			{
				test.ResetVisuals();
				ShowState(test, TestState.Idle, null);
			}
			cts = new CancellationTokenSource();
			ts.CancelToken = cts.Token;
			SetRunning(true);
			lblRun.Text = "Выполняется проверка...";
			new Thread(() => RunSequence(ts)) { IsBackground = true, Name = "tests" }.Start();
		}

		private void btnStop_Click(object sender, EventArgs e)
		{
			// Only signals the token; the running test has to observe ts.CancelToken to stop.
			cts.Cancel();
		}

		/// <summary>
		/// Выполняет включённые тесты в рабочем потоке; после первой ошибки останавливается,
		/// если не задано ContinueOnError.
		/// </summary>
		private void RunSequence(TestSet ts)
		{
			bool ok = true;
			string error = null;
			try
			{
				// An exception here skips every test and reaches the outer catch as the error
				// text.
				ts.OnBeforeAnyTest();
				foreach (Test test in ts.EnabledTests)
				{
					try
					{
						test.Execute();
					}
					catch (OperationCanceledException)
					{
						ok = false;
						break;
					}
					catch (Exception ex)
					{
						ok = false;
						// The message goes to the test's state label, not to error, so it produces
						// no message box.
						BeginInvoke(new Action(() => ShowState(test, TestState.Failed, ex.Message)));
						if (!Program.Settings.ContinueOnError) break;
					}
				}
			}
			catch (Exception ex)
			{
				ok = false;
				error = ex.Message;
			}
			finally
			{
				try
				{
					// Runs after every run, including cancelled or failed ones. Its error is
					// recorded only if there was none earlier.
					ts.OnAfterTestSequence();
				}
				catch (Exception ex)
				{
					ok = false;
					error = error ?? ex.Message;
				}
			}
			BeginInvoke(new Action(() => SequenceDone(ts, ok, error)));
		}

		private void SequenceDone(TestSet ts, bool ok, string error)
		{
			// Cancellation takes precedence: a run stopped during its last test reads as cancelled
			// even if that test finished cleanly.
			if (cts.IsCancellationRequested)
				lblRun.Text = "Проверка отменена";
			else
				lblRun.Text = ok ? "Проверка завершена успешно" : "Проверка завершена с ошибками";
			// The status text is stored on the set before the report is built.
			ts.Result = lblRun.Text;
			if (Program.Settings.SaveLogs)
			{
				try
				{
					SaveReport(ts);
				}
				catch (Exception ex)
				{
					// A report failure is shown only when no earlier error is pending.
					error = error ?? "ошибка сохранения отчёта: " + ex.Message;
				}
			}
			SetRunning(false);
			if (error != null)
				MessageBox.Show(this, error, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
			else if (ok && !cts.IsCancellationRequested && Program.Settings.ConfirmSuccess)
				MessageBox.Show(this, lblRun.Text, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// Отчёт по шаблону профиля: настройки, результаты набора и его тестов; номер отчёта растёт.
		/// </summary>
		private void SaveReport(TestSet ts)
		{
			Settings settings = Program.Settings;
			FastReport.Report report = new FastReport.Report();
			report.Load(ts.ReportTemplateFile.ToString());
			// Each settings field marked ParameterAttribute becomes a report parameter named after
			// its member.
			foreach (TechField f in Program.GetFields<ParameterAttribute>(settings))
				report.SetParameterValue(f.MemberInfo.Name, f.Value);
			DataTable results = new DataTable();
			results.Columns.Add("Test");
			results.Columns.Add("Name");
			results.Columns.Add("Value");
			// One row per result field: the profile's first, then each enabled test's. Test holds
			// the test name or the profile name, and Name falls back from the attribute's Name to
			// its Description.
			foreach (object owner in new object[] { ts }.Concat(ts.EnabledTests))
				foreach (TechField f in Program.GetFields<ResultAttribute>(owner))
					results.Rows.Add((owner as Test)?.Name ?? ts.Name, f.TechAttr.Name ?? f.TechAttr.Description, f.Value);
			report.RegisterData(results, "Results");
			report.Prepare();
			report.SavePrepared(Settings.ExpandFilenameTempate(settings.ReportNameTemplate));
			// The sequence number is incremented and saved only after SavePrepared succeeds, so a
			// failed save does not consume a number.
			settings.ReportSequenceNo++;
			settings.Save(Program.settingsFile);
		}

		private void SetRunning(bool running)
		{
			btnStart.Enabled = !running;
			btnStop.Enabled = running;
			miProfile.Enabled = miSettings.Enabled = cbParamsObject.Enabled = paramGrid.Enabled = !running;
			foreach (Control box in testsPanel.Controls)
				box.Controls[0].Controls[0].Enabled = !running;
		}

		private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Closing during a run only requests cancellation; the background thread does not hold
			// the process open.
			if (btnStop.Enabled) cts.Cancel();
		}
		#endregion

		#region Вызовы из тестов
		public void setStat(int index, string text)
		{
			ToolStripStatusLabel[] stats = { stat1, stat2, stat3, stat4 };
			// Index 1 to 4 selects stat1 to stat4; any other value throws inside the posted UI
			// action.
			BeginInvoke(new Action(() => stats[index - 1].Text = text));
		}

		public void ShowWaitCursor()
		{
			// Invoke waits until the cursor has been changed.
			Invoke(new Action(() => UseWaitCursor = true));
		}

		public void HideWaitCursor()
		{
			Invoke(new Action(() => UseWaitCursor = false));
		}
		#endregion

		#region Параметры
		private class ParamsItem
		{
			public readonly object Target;
			private readonly string text;
			public ParamsItem(object target, string text) { Target = target; this.text = text; }
			public override string ToString() { return text; }
		}

		private void cbParamsObject_SelectedIndexChanged(object sender, EventArgs e)
		{
			object target = (cbParamsObject.SelectedItem as ParamsItem)?.Target;
			// A new ParameterObject wraps the chosen target together with the /adm flag on every
			// selection.
			paramGrid.SelectedObject = target == null ? null : new ParameterObject(target, Program.AdmMode);
		}

		/// <summary>
		/// Изменённый параметр сразу сохраняется: локальный - в настройках рабочего места, профильный
		/// (только в режиме /adm) - в файле профиля.
		/// </summary>
		private void paramGrid_PropertyValueChanged(object s, PropertyValueChangedEventArgs e)
		{
			TestSet ts = Program.CurrentTestSet;
			// Local settings are saved on every change and the profile file only in /adm mode. The
			// title is refreshed because it shows the set's name and connection.
			ts.SaveLocalSettings();
			if (Program.AdmMode) ts.Save(ts.ProfileFilename);
			UpdateTitle();
		}
		#endregion

		#region Меню
		private void miOpenProfile_Click(object sender, EventArgs e)
		{
			// The dialog starts in the program's folder.
			using (OpenFileDialog ofd = new OpenFileDialog() { Filter = "Профили (*.profile;*.xml)|*.profile;*.xml", InitialDirectory = Program.exePath })
			{
				if (ofd.ShowDialog(this) != DialogResult.OK) return;
				OpenProfile(ofd.FileName);
			}
		}

		/// <summary>
		/// Открывает профиль и делает его профилем по умолчанию (.xml передаётся прежней программе)
		/// </summary>
		internal void OpenProfile(string fileName)
		{
			// The set is cleared before Init; ShowTestSet then shows whatever Init leaves in
			// CurrentTestSet, or an empty window if that is null.
			Program.CurrentTestSet = null;
			Program.Init(fileName, true);
			ShowTestSet();
		}

		private void miSettings_Click(object sender, EventArgs e)
		{
			using (SettingsForm f = new SettingsForm())
				f.ShowDialog(this);
		}

		private void miAbout_Click(object sender, EventArgs e)
		{
			using (AboutBox about = new AboutBox(false))
				about.ShowDialog(this);
		}

		private void miExit_Click(object sender, EventArgs e)
		{
			Close();
		}
		#endregion
	}
}
