using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Technolog;
using Xunit;

namespace Tests.Technolog
{
	public class RunTests : IDisposable
	{
		public RunTests() { Ui.Reset(); }
		public void Dispose() { Ui.Reset(); }

		static string[] States(Form main)
		{
			return Ui.On(main, () => Ui.Field<System.Collections.Generic.Dictionary<Test, Label>>(main, "stateLabels").Values.Select(l => l.Text).ToArray());
		}

		static string RunToEnd(Form main)
		{
			var status = Ui.Field<ToolStripStatusLabel>(main, "lblRun");
			Ui.On(main, () => Ui.Field<ToolStripButton>(main, "btnStart").PerformClick());
			Ui.WaitFor(() => Ui.On(main, () => Ui.Field<ToolStripButton>(main, "btnStart").Enabled));
			return Ui.On(main, () => status.Text);
		}

		[Fact]
		public void RunShowsEachTestState()
		{
			Thread t = Ui.Main();
			Form main = Ui.WaitMain();
			Assert.Equal("Проверка завершена успешно", RunToEnd(main));
			Assert.Equal(new[] { "OK", "OK", "OK", "OK" }, States(main));
			Ui.Close(main);
			t.Join(10000);
		}

		[Fact]
		public void StopCancelsTheRun()
		{
			Thread t = Ui.Main();
			Form main = Ui.WaitMain();
			TestSet ts = Program.CurrentTestSet;
			var shown = ts.OnTestStateChanged;
			ts.OnTestStateChanged = (test, state) =>
			{
				shown(test, state);
				if (test == ts.AllTests[0] && state == TestState.Succeeded)
					Ui.On(main, () => Ui.Field<ToolStripButton>(main, "btnStop").PerformClick());
			};
			Assert.Equal("Проверка отменена", RunToEnd(main));
			Assert.Equal(new[] { "OK", "Отменено", "Ожидание", "Ожидание" }, States(main));
			Ui.Close(main);
			t.Join(10000);
		}
	}
}
