/*
 * Runs the four placeholder tests through the main form and checks each test's state text: once
 * run to completion, and once cancelled by Stop from inside the state-change callback.
 */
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

		static readonly string[] Placeholders = { "Вычисления", "Дискретные входы", "Дискретные выходы", "Метрология" };

		static string[] States(MainForm main)
		{
			// Returns the state texts in Placeholders order, so the arrays compare position by
			// position.
			return Placeholders.Select(t => Ui.State(main, t)).ToArray();
		}

		[Fact]
		public void RunShowsEachTestState()
		{
			Thread t = Ui.Main();
			MainForm main = Ui.WaitMain();
			Ui.Start(main, Placeholders);
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Equal(new[] { "OK", "OK", "OK", "OK" }, States(main));
			Ui.Close(main);
			t.Join(10000);
		}

		[Fact]
		public void StopCancelsTheRun()
		{
			Thread t = Ui.Main();
			MainForm main = Ui.WaitMain();
			TestSet ts = Program.CurrentTestSet;
			// Keeps the previous handler and calls it first, so the form still updates its state
			// display.
			var shown = ts.OnTestStateChanged;
			ts.OnTestStateChanged = (test, state) =>
			{
				shown(test, state);
				// Clicks Stop as soon as the first test succeeds, so the second test is cancelled
				// while the last two are still waiting.
				if (test.Name == Placeholders[0] && state == TestState.Succeeded)
					Ui.On(main, () => Ui.Field<ToolStripButton>(main, "btnStop").PerformClick());
			};
			Ui.Start(main, Placeholders);
			Assert.Equal("Проверка отменена", Ui.WaitRunEnd(main));
			Assert.Equal(new[] { "OK", "Отменено", "Ожидание", "Ожидание" }, States(main));
			Ui.Close(main);
			t.Join(10000);
		}
	}
}
