/*
 * Runs the program's placeholder tests and checks what is written around a run: the report file
 * and its parameters, the report sequence number, the FastReport designer option, and the hand-off
 * of a legacy profile to another program. Run rewrites SaveLogs in the shared settings file, runs
 * four tests, closes the form and joins its thread, so each call is one complete program session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Technolog;
using Xunit;

namespace Tests.Technolog
{
	public class ReportTests : IDisposable
	{
		public ReportTests() { Ui.Reset(); }
		public void Dispose() { Ui.Reset(); }

		static void Run(bool saveLogs)
		{
			// The regex replaces the whole element whatever its old value, and the lower-cased
			// bool text gives "true" or "false".
			File.WriteAllText(Program.settingsFile, Regex.Replace(File.ReadAllText(Program.settingsFile), "<SaveLogs>.*</SaveLogs>", "<SaveLogs>" + saveLogs.ToString().ToLower() + "</SaveLogs>"));
			Thread t = Ui.Main();
			MainForm main = Ui.WaitMain();
			Ui.Start(main, "Вычисления", "Дискретные входы", "Дискретные выходы", "Метрология");
			Ui.WaitRunEnd(main);
			Ui.Close(main);
			// Waits at most ten seconds for the UI thread, and the result is not checked.
			t.Join(10000);
		}

		[Fact]
		public void RunSavesTheReportOnlyWithSaveLogs()
		{
			string file = Ui.Path("Reports/СПТ944_00000.fpx");
			// Deleting first means a file left by an earlier run cannot hide a report written in
			// the SaveLogs-off case.
			File.Delete(file);
			Run(false);
			Assert.False(File.Exists(file));

			Run(true);
			XmlDocument report = new XmlDocument();
			report.Load(file);
			Assert.Equal("Protocol.frx", report.DocumentElement.GetAttribute("Template"));
			// Reads one Parameter's Value attribute; if the parameter is missing, the null node
			// throws.
			string Param(string name) => report.SelectSingleNode("//Parameter[@Name='" + name + "']/@Value").Value;
			Assert.Equal(new[] { "Иванов И.И.", "23", "50", "95", "1" }, new[] { "Operator", "Temperature", "Humidity", "Pressure", "ReportSequenceNo" }.Select(Param));
			Assert.NotNull(report.SelectSingleNode("//Row[@Test='СПТ944 приёмо-сдаточные испытания' and @Name='Результат проверки' and @Value='Проверка завершена успешно']"));
			// The Вычисления test has to contribute exactly 37 rows.
			Assert.Equal(37, report.SelectNodes("//Row[@Test='Вычисления']").Count);
			// The report carries sequence number 1, and the settings have to hold 2 after it is
			// saved.
			Assert.Equal(2, Settings.Load(Program.settingsFile).ReportSequenceNo);
		}

		[Fact]
		public void FastReportOptionOpensTheDesignerInRussian()
		{
			Thread t = Ui.Main("/fastreport");
			Ui.Close(Ui.WaitForm(f => f.Text == "FastReport (Russian)"));
			// Closing the designer window has to end the program thread within ten seconds.
			Assert.True(t.Join(10000));
		}

		[Fact]
		public void LegacyProfileIsHandedToTheOlderProgram()
		{
			string args = Ui.Path("technolog-args.txt");
			File.Delete(args);
			File.WriteAllText(Program.settingsFile, File.ReadAllText(Program.settingsFile).Replace("Profiles\\Spt944.profile", "Profiles\\Old profile.xml"));
			// Runs the program as a separate mono process in its own folder, and it has to exit
			// with code 1 within thirty seconds.
			var p = Process.Start(new ProcessStartInfo("mono", "TechnologBench.exe /adm") { WorkingDirectory = Program.exePath, UseShellExecute = false });
			Assert.True(p.WaitForExit(30000));
			Assert.Equal(1, p.ExitCode);
			// the older program is started, not waited for
			Ui.WaitFor(() => File.Exists(args) && File.ReadAllLines(args).Length == 2);
			Assert.Equal(new[] { "/adm", "/profile=$(TECHNO)\\Profiles\\Old profile.xml" }, File.ReadAllLines(args));
		}
	}
}
