using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DeviceSim;
using Technolog;
using Technolog.SP6T;
using Technolog.Spg761_3;
using Technolog.Spt963;
using Tests.Comms;
using Xunit;

namespace Tests.Technolog
{
	/// <summary>
	/// The sample СПТ963 and СПГ761.3 profiles against the SPBus meter and the stand stand-ins on
	/// pseudo-terminals.
	/// </summary>
	public class SPBusTests : IDisposable
	{
		readonly Pty line = new Pty(), standLine = new Pty();
		readonly Sks6Stand stand;
		SPBusMeter meter;
		MainForm main;

		public SPBusTests()
		{
			Ui.Reset();
			string settingsFile = Program.localProfileSettingsFile.Replace('\\', '/');
			File.WriteAllText(settingsFile, File.ReadAllText(settingsFile).Replace("/tmp/technolog/spbus", line.A).Replace("/tmp/technolog/sks", standLine.A));
			stand = new Sks6Stand(standLine.B);
			stand.Start();
		}

		public void Dispose()
		{
			if (main != null) Ui.Close(main);
			meter?.Stop();
			stand.Stop();
			line.Dispose();
			standLine.Dispose();
			Ui.Reset();
		}

		/// <summary>
		/// Puts the meter of the seed on the line and starts the program with the sample profile.
		/// </summary>
		void Open(string profile, string seed)
		{
			meter = new SPBusMeter(line.B, Ui.Path("seeds/" + seed));
			meter.Start();
			Ui.Main("/profile=" + Ui.Path("Profiles/" + profile));
			main = Ui.WaitMain();
		}

		T Test<T>() where T : Test
		{
			return Program.CurrentTestSet.AllTests.OfType<T>().Single();
		}

		string Tag(string name)
		{
			return meter.Get(SPBusMeter.Key(name));
		}

		/// <summary>
		/// The results grid of a test: tag, value and mark of each row.
		/// </summary>
		string[][] Rows(Test test)
		{
			var grid = (DataGridView)test.Steps.Last().Control.Controls[0];
			return Ui.On(main, () => grid.Rows.Cast<DataGridViewRow>().Select(r => new[] { 0, 3, 4 }.Select(c => (string)r.Cells[c].Value).ToArray()).ToArray());
		}

		/// <summary>
		/// A run with one range unset and one that the value misses: every other row is read and
		/// passes, the unset one is not read, the missed one is marked and fails the test.
		/// </summary>
		void CheckRangedRun(string test, string unread, string missed)
		{
			Ui.Start(main, test);
			Assert.Equal("Проверка завершена с ошибками", Ui.WaitRunEnd(main));
			Assert.Equal("Ошибка: Выход измерений за границы диапазона", Ui.State(main, test));
			string[][] rows = Rows(Program.CurrentTestSet.AllTests.Single(t => t.Name == test));
			Assert.All(rows.Where(r => r[0] != unread), r => Assert.NotNull(r[1]));
			Assert.Null(rows.Single(r => r[0] == unread)[1]);
			Assert.Equal(new[] { missed }, rows.Where(r => r[2] == "!").Select(r => r[0]));
		}

		[Fact]
		public void MetrologyReadsEveryRangedValueAndMarksOneOutOfRange()
		{
			Open("Spt963.profile", "spt963.xml");
			// a meter left in its tuning database at another rate
			meter.Set(SPBusMeter.Key("030"), "2");
			meter.Set(SPBusMeter.Key("003"), "9600");
			Test<Metrology>().nr_Tnv = null;
			Test<Metrology>().nr_Phv = FloatRange.FromString("0.700 .. 0.800");
			CheckRangedRun("Метрология", "063", "066");
			Assert.Equal(new[] { "26.60", "0.600", "6.25", null }, new[] { Test<Metrology>().Tt1, Test<Metrology>().Phv, Test<Metrology>().Qt2, Test<Metrology>().Tnv });
			// measured in the verification database at the workstation's rate, then put back
			Assert.Equal(new[] { "2", "2400" }, new[] { Tag("030"), Tag("003") });
		}

		[Fact]
		public void MeasurementsReadEveryRangedValueAndMarkOneOutOfRange()
		{
			Open("Spg761_3.profile", "spg761_3.xml");
			Test<Measurements>().nr_Pb = null;
			Test<Measurements>().nr_Tnv = FloatRange.FromString("30.00 .. 40.00");
			CheckRangedRun("Измерения", "064", "063");
			Assert.Equal(new[] { "37.50", "0.668", "6.25", "26.60" }, new[] { Test<Measurements>().dPt7, Test<Measurements>().rt1, Test<Measurements>().Qot2, Test<Measurements>().Tnv });
		}

		[Fact]
		public void ADeviceOfAnotherTypeIsRefusedAtConnect()
		{
			Open("Spg761_3.profile", "spg761_3.xml");
			meter.Ident = "963v02.00";
			Ui.Start(main, "Измерения");
			Assert.Equal("Проверка завершена с ошибками", Ui.WaitRunEnd(main));
			Assert.Equal("Ошибка: тип подключенного прибора не соответствует профилю", Ui.State(main, "Измерения"));

			// the СПГ761.3 profile takes a 761.4 too
			var ts = (SPBusTestSet)Program.CurrentTestSet;
			meter.Ident = "761.4v01.00";
			ts.Connect();
			ts.OnAfterTestSequence();
			Assert.Equal("761.4v01.00", ts.DevIdent);
		}

		/// <summary>
		/// Calculations waits 430 s of real time: CI runs it.
		/// </summary>
		[Fact]
		public void CalculationsCountsAnHourEndAndChecksTheClockArchivesAndTotals()
		{
			Open("Spt963.profile", "spt963.xml");
			Ui.Start(main, "Вычисления");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main, 600000));
			Calculations calc = Test<Calculations>();
			Assert.Equal(new[] { "4.20", "4.20", "2.10", "0.42", "0.21" }, new[] { calc.Mt1, calc.Vt16, calc.Wt9, calc.dMp8, calc.dWp3 });
			Assert.Equal(new DateTime(2007, 1, 1, 10, 0, 0), meter.Archives[65534].Single().Item1);
			// the meter's clock is put back
			Assert.InRange((meter.Now - DateTime.Now).TotalSeconds, -5, 5);
		}

		[Fact]
		public void CalculationsFailsWhenAnArchiveCopyDiffers()
		{
			Open("Spt963.profile", "spt963.xml");
			Ui.Start(main, "Вычисления");
			Ui.WaitFor(() => meter.Archives[65534].Count > 0, 600000);
			meter.Archives[65534][0].Item2[0] = "0";
			Assert.Equal("Проверка завершена с ошибками", Ui.WaitRunEnd(main, 60000));
			Assert.Equal("Ошибка: тэг '210т01': ошибка: архивы не идентичны", Ui.State(main, "Вычисления"));
		}
	}
}
