/*
 * Runs the Technolog program with the Lgk410 profile against simulated hardware: three meters on
 * an M4Line, the Sks6Stand on a second pseudo-terminal pair, and a LabelPrinter. The program takes
 * side A of each pair, and the simulators take side B. The constructor points the local profile
 * settings at these and starts the simulators; Dispose closes the main form, stops them and
 * removes the journal. Each test starts one named test of the profile, works its frames and
 * dialogs through Ui, then checks meter tags through Tag and SetTag, the journal XML and the
 * messages shown. The main form is launched by the first Start and reused afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using DeviceSim;
using Technolog;
using Technolog.Solnelix;
using Tests.Comms;
using Xunit;

namespace Tests.Technolog
{
	/// <summary>
	/// The sample ЛГК410 profile against the line of three meters (NT 2, 3 and 6), the СКС-6 stand and the label printer.
	/// </summary>
	public class Lgk410Tests : IDisposable
	{
		readonly Pty line = new Pty(), standLine = new Pty();
		readonly M4Line meters;
		readonly Sks6Stand stand;
		readonly LabelPrinter printer = new LabelPrinter(0);
		readonly string journal = Ui.Path("lgk410journal.xml");
		MainForm main;

		public Lgk410Tests()
		{
			Ui.Reset();
			File.Delete(journal);
			printer.Start();
			string pp = Program.localProfileSettingsFile.Replace('\\', '/');
			// Swaps the device paths in the profile for side A of each pair, and the printer port
			// 9101 for the port the started printer reports.
			File.WriteAllText(pp, File.ReadAllText(pp).Replace("/tmp/technolog/lgk", line.A).Replace("/tmp/technolog/sks", standLine.A)
				.Replace("\"printerPort\" Value=\"9101\"", "\"printerPort\" Value=\"" + printer.Port + "\""));
			meters = new M4Line(line.B, Ui.Path("seeds/lgk410.xml"));
			meters.Start();
			stand = new Sks6Stand(standLine.B);
			stand.Start();
		}

		public void Dispose()
		{
			if (main != null) Ui.Close(main);
			meters.Stop();
			stand.Stop();
			printer.Stop();
			line.Dispose();
			standLine.Dispose();
			File.Delete(journal);
			Ui.Reset();
		}

		/// <summary>
		/// Reads the simulated tag (channel, ordinal) of a meter by its index in Devices; SetTag
		/// writes only on channel 0.
		/// </summary>
		object Tag(int meter, int ordinal, int channel = 0)
		{
			return meters.Devices[meter].Get(Tuple.Create(channel, ordinal));
		}

		void SetTag(int meter, int ordinal, object value)
		{
			meters.Devices[meter].Set(Tuple.Create(0, ordinal), value);
		}

		T Test<T>(string name) where T : Test
		{
			return (T)Program.CurrentTestSet.AllTests.Single(t => t.Name == name);
		}

		/// <summary>
		/// The first call launches the program with the profile and waits for its main form; later
		/// calls start the next test in that same form.
		/// </summary>
		void Start(string test)
		{
			if (main == null)
			{
				Ui.Main("/profile=$(TECHNO)\\Profiles\\Lgk410.profile");
				main = Ui.WaitMain();
			}
			Ui.Start(main, test);
		}

		/// <summary>
		/// Types a value into a cell of the grid, as the operator does.
		/// </summary>
		void Edit(DataGridView grid, int row, string column, string text)
		{
			// The column is found by its bound property, and the edit is begun, typed and ended as
			// one operator entry, so the grid's own validation and commit run.
			Ui.On(grid, () =>
			{
				grid.CurrentCell = grid[grid.Columns.Cast<DataGridViewColumn>().Single(c => c.DataPropertyName == column).Index, row];
				grid.BeginEdit(true);
				grid.EditingControl.Text = text;
				grid.EndEdit();
			});
		}

		[Fact]
		public void IdentificationListsTheLinesMetersAndMarksOneThatFails()
		{
			// Meter 1 loses its Q tag and meter 2's first Ident byte changes, so only meters 0 and
			// 1 are listed, and meter 1's row is marked with !.
			meters.Devices[1].Tags.Remove(Tuple.Create(0, (int)SysTag.Q));
			meters.Devices[2].Ident[0] = 0x46;
			Start("Идентификация");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			var test = Test<Identification>("Идентификация");
			var rows = Ui.Field<BindingList<Identification.IdentData>>(test, "identList");
			Assert.Equal(new[] { "2 10231 50 10.0.3.1.14 5A3C 1A2B3C4D", "3 10232 50 10.0.3.1.14 5A3C 2B3C4D5E" },
				rows.Select(r => string.Join(" ", r.NT, r.SN, r.DN, r.FW_Version, r.FW_Checksum, r.ZS2)));
			Assert.Equal("!", rows[1].Activity);
			Assert.Equal(new object[] { (byte)2, 10231, 50, "60", 0u }, new object[] { test.NT, test.SN, test.DN, test.Qmax, test.S2 });
			Assert.InRange(test.Q, 12.4, 12.6);

			// the search pressed again while the test ends searches anew
			Ui.Start(main, "Идентификация");
			var frame = (IdentificationFrame)test.Steps[1].Control;
			Ui.WaitFor(() => Ui.On(frame, () => frame.searchButton.Enabled));
			Ui.On(frame, () => frame.searchButton.PerformClick());
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			// Still two rows, so a new search refills the list rather than adding to it.
			Assert.Equal(2, rows.Count);

			meters.Stop();
			Ui.Start(main, "Идентификация");
			Ui.WaitRunEnd(main);
			Assert.Equal("Ошибка: приборы не обнаружены", Ui.State(main, "Идентификация"));
		}

		[Fact]
		public void ReadCoeffsWritesAnEditToItsMeterAndJournalAndRefusesWhatDoesNotFit()
		{
			Start("Коэффициенты линии");
			var frame = (ReadCoeffsFrame)Test<ReadCoeffs>("Коэффициенты линии").Steps[1].Control;
			Ui.WaitFor(() => Ui.On(frame, () => frame.grid.Rows.Count) == 3);
			var rows = (BindingList<ReadCoeffs.CoeffsData>)Ui.On(frame, () => frame.grid.DataSource);
			Assert.Equal(new[] { 0.9994, 1.0012, 0.9991 }, new[] { rows[1].kZ, rows[1].kV, rows[1].kN });

			Edit(frame.grid, 1, "kZ", "1.0101");
			// The edit on row 1 reaches meter 1 at once and becomes the journal's first event,
			// holding the serial number and the tag's old and new values.
			Assert.Equal("1.0101", Tag(1, (int)SysTag.KZ));
			XmlElement ev = (XmlElement)new XmlDocument() { InnerXml = File.ReadAllText(journal) }.SelectSingleNode("/Journal/Event");
			Assert.Equal(new[] { "1", "Coeffs", "KZ", "10232", "1.0101" }, new[] { ev.GetAttribute("ID"), ev.GetAttribute("Source"), ev.GetAttribute("Tag"),
				ev["Write"].GetAttribute("SN"), ev["Write"].GetAttribute("New") });
			Assert.Equal(0.9994, double.Parse(ev["Write"].GetAttribute("Old"), System.Globalization.CultureInfo.InvariantCulture), 6);

			// Three edits are refused in turn: text in a number column, a calibration mode the
			// meter rejects, and, after tag 0x2040 of meter 1 is changed, a write that finds
			// another meter answering at that address, as the third message says.
			Edit(frame.grid, 0, "kN", "abc");
			Edit(frame.grid, 0, "CalMode", "x1");
			SetTag(1, 0x2040, 0x10299u);
			Edit(frame.grid, 1, "kV", "1.02");
			Assert.Equal(new[] { "значение должно быть числом", "ошибка записи параметра 13: недопустимое значение параметра",
				"по адресу 3 отвечает расходомер № 10299, а не № 10232" }, Ui.MessagesShown());
			// None of the refused values reached the meters or the grid, and the journal keeps its
			// single event.
			Assert.Equal(new object[] { "1.0005", 0u, "1.0012" }, new[] { Tag(0, (int)SysTag.KN), Tag(0, (int)SysTag.CAL_MODE), Tag(1, (int)SysTag.KV) });
			Assert.Equal(new object[] { 1.0005, "0", 1.0012 }, new object[] { rows[0].kN, rows[0].CalMode, rows[1].kV });
			Assert.Single(new XmlDocument() { InnerXml = File.ReadAllText(journal) }.SelectNodes("//Event"));

			// a read that fails does not stop later edits from being written
			var q = Tuple.Create(0, (int)SysTag.Q);
			object q6 = meters.Devices[2].Tags[q];
			meters.Devices[2].Tags.Remove(q);
			// With meter 2's Q gone the reading throws; the tag is put back before the next edit.
			Assert.ThrowsAny<Exception>(() => Click(frame, "Считать"));
			meters.Devices[2].Tags[q] = q6;
			Edit(frame.grid, 2, "kZ", "1.0031");
			Assert.Equal("1.0031", Tag(2, (int)SysTag.KZ));

			Ui.On(frame, () => frame.exitButton.PerformClick());
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));

			Ui.Start(main, "Коэффициенты прибора");
			frame = (ReadCoeffsFrame)Test<ReadCoeffs>("Коэффициенты прибора").Steps[1].Control;
			Ui.WaitFor(() => Ui.On(frame, () => frame.grid.Rows.Count) == 1);
			rows = (BindingList<ReadCoeffs.CoeffsData>)Ui.On(frame, () => frame.grid.DataSource);
			Assert.Equal(new object[] { (byte)255, 10231, 1.0021 }, new object[] { rows[0].NT, rows[0].SN, rows[0].kZ });
			Ui.On(frame, () => frame.exitButton.PerformClick());
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
		}

		/// <summary>
		/// Chooses in the upper limit dialog and waits for the test to ask for the jumper.
		/// </summary>
		void SetUpperLimit(bool narrow, string qmax, string precision)
		{
			// Fills the dialog's three fields, found by name, and presses its AcceptButton on the
			// dialog's thread.
			Form form = Ui.WaitForm(f => f is UpperLimitForm);
			Ui.On(form, () =>
			{
				Ui.Field<CheckBox>(form, "cbNarrow").Checked = narrow;
				Ui.Field<ComboBox>(form, "cbQmax").Text = qmax;
				Ui.Field<ComboBox>(form, "cbPrecision").Text = precision;
				((Button)form.AcceptButton).PerformClick();
			});
		}

		[Fact]
		public void UpperLimitWritesTheLimitAndItsParametersButNotTheOrificeToOldFirmware()
		{
			Start("Верхний предел");
			SetUpperLimit(true, "30 (DN50)", "1/2 Qmax, уровень точности AI");
			var test = Test<UpperLimit>("Верхний предел");
			// The step shows a prompt about jumper X7; setting LOAD_SW of meter 0 to 0 lets the
			// run go on.
			Ui.WaitFor(() => Ui.On(main, () => test.Steps[2].Control.Text) == "Снимите перемычку Х7");
			SetTag(0, (int)SysTag.LOAD_SW, 0u);
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			// Ordinals 1, 9, 10, 11, 0, 12 and 15 of meter 0 as the first run's choices of 30,
			// narrow range and precision set them.
			Assert.Equal(new object[] { 30f, 0.12f, 0.06f, 50u, 10f, 3u, 1u }, new[] { 1, 9, 10, 11, 0, 12, 15 }.Select(o => Tag(0, o)));
			Assert.Equal("30", test.Gv);

			// An older firmware version in SYSVER makes the second run end in an error; Ui.Answer
			// answers with Cancel, and GV keeps the 30 from the first run.
			SetTag(0, (int)SysTag.SYSVER, "50;50;10.0.3.0.14;2;1");
			Ui.Answer = DialogResult.Cancel;
			Ui.Start(main, "Верхний предел");
			SetUpperLimit(false, "60 (DN50)", "не задавать");
			Ui.WaitRunEnd(main);
			Assert.Equal("Ошибка: Ввод параметра ПЗК невозможен для версии резидентного ПО 10.0.3.0.14", Ui.State(main, "Верхний предел"));
			Assert.Equal(30f, Tag(0, (int)SysTag.GV));
		}

		[Fact]
		public void ResetTotalsZeroesTheMetersTotals()
		{
			Start("Сброс счётчиков");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			// Ordinals 16 and 17 of meter 0 become zero, while ordinal 16 of meter 1 keeps its
			// value.
			Assert.Equal(new object[] { 0f, 0u, 845.25f }, new[] { Tag(0, 16), Tag(0, 17), Tag(1, 16) });
		}

		[Fact]
		public void DOut23SeesTheOutputsOnTheStandsInputsAndPutsThemBack()
		{
			Start("Цифровые выходы");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			var grid = (DataGridView)Test<Test>("Цифровые выходы").Steps[2].Control.Controls[0];
			// Columns 1 and 3 of each output's row must agree: logic 1 for the first output and
			// logic 0 for the second.
			Assert.Equal(new[] { "лог. 1 лог. 1", "лог. 0 лог. 0" }, Ui.On(grid, () => new[] { 0, 1 }.Select(r => grid[1, r].Value + " " + grid[3, r].Value).ToArray()));
			Assert.Equal(new object[] { "99999", "", "1" }, new[] { 10, 8, 9 }.Select(o => Tag(0, o, 1)));
			Assert.Equal(0, Bench.Inputs & 0xC);
		}

		[Fact]
		public void CheckSNTellsAGenuineBarcodeFromAForgedOne()
		{
			Start("Штрихкод");
			CheckSNFrame frame = (CheckSNFrame)Test<CheckSN>("Штрихкод").Steps[0].Control;
			TextBox result = Ui.Field<TextBox>(frame, "tbResult");
			// a genuine one (README) and the same forged
			foreach (string code in new[] { "4100500010102311104", "4100500010102310000" })
			{
				// Each code is entered only once the box is enabled again, and the result is
				// cleared after it, so the next wait sees only the new text.
				Ui.WaitFor(() => Ui.On(frame, () => Ui.Field<TextBox>(frame, "tbCode").Enabled));
				Ui.On(frame, () =>
				{
					Ui.Field<TextBox>(frame, "tbCode").Text = code;
					Ui.Call(frame, "tbCode_KeyDown", null, new KeyEventArgs(Keys.Enter));
				});
				Ui.WaitFor(() => Ui.On(frame, () => result.Text).Contains("Проверка подлинности"));
				string text = Ui.On(frame, () => result.Text);
				Assert.Contains(code.EndsWith("1104") ? "подлинности: OK" : "подлинности: ПОДДЕЛКА", text);
				Assert.Contains("Диаметр (DN):     \tD50", text);
				Ui.On(frame, () => result.Clear());
			}
			Ui.On(frame, () => Ui.Field<Button>(frame, "btnExit").PerformClick());
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
		}

		/// <summary>
		/// Runs PrintCoeffs to the print loop with S1 open at the start and S2 of one meter open after
		/// it, prints a label for every meter and returns the labels' QR codes by serial number.
		/// </summary>
		Dictionary<int, string> PrintLabels()
		{
			// Meter 1 starts with VRFY_SW on, so after S1 the run keeps showing the S2 prompt
			// until that tag is cleared.
			SetTag(1, (int)SysTag.VRFY_SW, 1u);
			Start("Этикетки");
			var test = Test<PrintCoeffs>("Этикетки");
			Func<string> switches = () => Ui.On(main, () => test.Steps[2].Control.Text);
			Ui.WaitFor(() => switches() == "переведите все ключи \"Защита\" (S1) в положение 0");
			// Before the switches are set, channel 1 ordinal 2 of meter 0 is still empty; once
			// PROT_SW is 0 on all three meters, channel 1 ordinals 1 and 2 hold each meter's NT
			// and 050.
			Assert.Equal("", Tag(0, 2, 1));
			for (int m = 0; m < 3; m++) SetTag(m, (int)SysTag.PROT_SW, 0u);
			Ui.WaitFor(() => switches() == "Закрутите винты ключа S2 на всех преобразователях");
			Assert.Equal(new object[] { "2", "050", "3", "050", "6", "050" }, new[] { 0, 1, 2 }.SelectMany(m => new[] { Tag(m, 1, 1), Tag(m, 2, 1) }));
			SetTag(1, (int)SysTag.VRFY_SW, 0u);
			Ui.WaitFor(() => switches() == "OK");

			var frame = (PrintCoeffsFrame)test.Steps[3].Control;
			Ui.On(frame, () => Ui.Field<Button>(frame, "buttonSelAll").PerformClick());
			Assert.Equal("10231,10232,10245", Ui.On(frame, () => frame.textBoxSerialNo.Text));
			Ui.On(frame, () => frame.buttonPrint.PerformClick());
			Ui.WaitFor(() => printer.Received.Count == 1);
			Ui.On(frame, () => Ui.Field<Button>(frame, "buttonExit").PerformClick());
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));

			var labels = printer.Received[0].Split(new[] { "^Q" }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(new[] { "\r\n" }, StringSplitOptions.None));
			return labels.ToDictionary(l => int.Parse(l[5].Substring(l[5].LastIndexOf(' ') + 1)), l => l[l.Length - 3]);
		}

		/// <summary>
		/// Scans a code into CheckCoeffs and returns how the run ended.
		/// </summary>
		string CheckLabel(string code)
		{
			Ui.Start(main, "Проверка этикетки");
			var frame = (CheckCoeffsFrame)Test<CheckCoeffs>("Проверка этикетки").Steps[1].Control;
			var tbCode = Ui.Field<TextBox>(frame, "tbCode");
			Ui.WaitFor(() => Ui.On(frame, () => tbCode.Enabled));
			Ui.On(frame, () =>
			{
				tbCode.Text = code;
				Ui.Call(frame, "tbCode_KeyDown", null, new KeyEventArgs(Keys.Enter));
			});
			Ui.WaitRunEnd(main);
			return Ui.State(main, "Проверка этикетки");
		}

		[Fact]
		public void PrintCoeffsSealsAndPrintsSignedLabelsThatCheckCoeffsTellsFromChangedOnes()
		{
			var qr = PrintLabels();
			// The QR text is stored shifted by ROT_N with 1, so -1 gives the plain fields: 410, 1,
			// serial number, today's date, kZ, kV, kN and ZS2, which for 10231 are 1.0021, 0.9987,
			// 1.0005 and 1A2B3C4D.
			string text = Galsanor.Utils.Conversions.ROT_N(qr[10231], -1);
			Assert.Equal(new[] { 10231, 10232, 10245 }, qr.Keys);
			Assert.StartsWith("410|1|10231|" + DateTime.Now.ToString("dd.MM.yyyy") + "|1.0021|0.9987|1.0005|1A2B3C4D|", text);
			Assert.Contains("|0.9994|1.0012|0.9991|2B3C4D5E|", Galsanor.Utils.Conversions.ROT_N(qr[10232], -1));

			Assert.Equal("OK", CheckLabel(qr[10231]));
			Assert.Equal("коэффициенты в приборе соответствуют содержащимся в этикетке", Ui.MessagesShown().Last());
			// Changing kZ in the plain text and shifting it back breaks the signature. The genuine
			// label of 10232 fails on the serial number. After meter 0's KZ changes, its own label
			// fails on the coefficients.
			Assert.Equal("Ошибка: содержимое QR-кода не соответствует цифровой подписи (подделка?)",
				CheckLabel(Galsanor.Utils.Conversions.ROT_N(text.Replace("|1.0021|", "|1.0022|"), 1)));
			Assert.Equal("Ошибка: серийный номер прибора не соответствует содержимому QR-кода", CheckLabel(qr[10232]));
			SetTag(0, (int)SysTag.KZ, "1.0022");
			Assert.Equal("Ошибка: коэффициенты прибора не соответствуют содержимому QR-кода", CheckLabel(qr[10231]));
			// a genuine label does not pass a device that could not be read
			meters.Stop();
			Assert.Equal("Ошибка: коэффициенты прибора не считаны", CheckLabel(qr[10231]));
		}

		[Fact]
		public void CorrZAddsTheAveragedKToZCutToSevenCharactersAndShowsAMetersDiagnostics()
		{
			// Meter 1's diagnostic bytes start with 5, that is bits 0 and 2, which the diagnostics
			// file lists as two lines. Meter 2 gets K 0.25 and Z 0.25, so its corrected Z is 0.25
			// + 0.25 = 0.5.
			SetTag(1, 0x2026, new byte[] { 5, 0, 0, 0, 0, 0, 0, 0 });
			SetTag(2, (int)SysTag.K, 0.25f);
			SetTag(2, (int)SysTag.Z, "0.25");
			Start("Корректировка нуля");
			var test = Test<CorrZ>("Корректировка нуля");
			var frame = (CorrZFrame)test.Steps[1].Control;
			Ui.WaitFor(() => Ui.On(frame, () => frame.grid.Rows.Count) == 3);

			string diag = Path.Combine(Path.GetTempPath(), "Системная диагностика прибора SN=10232 NT=3.txt");
			File.Delete(diag);
			// Putting the stubs/Notepad folder first in PATH and emptying DISPLAY makes the
			// notepad run by the frame the stub one; both variables are restored in finally.
			string path = Environment.GetEnvironmentVariable("PATH"), display = Environment.GetEnvironmentVariable("DISPLAY");
			Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Ui.Path("../../../../stubs/Notepad")) + ":" + path);
			Environment.SetEnvironmentVariable("DISPLAY", "");
			try
			{
				Ui.On(frame, () => Ui.Call(frame.grid, "OnCellContentClick", new DataGridViewCellEventArgs(9, 1)));
				Ui.WaitFor(() => File.Exists(diag));
			}
			finally
			{
				Environment.SetEnvironmentVariable("PATH", path);
				Environment.SetEnvironmentVariable("DISPLAY", display);
			}
			Assert.Equal(new[] { "05 00 00 00 00 00 00 00", "бит 0: обрыв катушки", "бит 2: ошибка памяти" }, File.ReadAllLines(diag).Skip(1));

			var rows = Ui.Field<List<CorrZ.MeterData>>(test, "corrDataList");
			// Correction waits until every meter has at least five samples.
			Ui.WaitFor(() => rows.All(r => r.nIterations >= 5));
			Click(frame, "Коррекция Z");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			// Z for meters 0 and 1 comes out as seven characters each, as in 0.00320.
			Assert.Equal(new object[] { "0.00320", "0.00120", "0.5" }, new[] { 0, 1, 2 }.Select(m => Tag(m, (int)SysTag.Z)));
			Assert.Equal("Корректировка нуля выполнена", Ui.MessagesShown().Last());
			XmlElement ev = (XmlElement)new XmlDocument() { InnerXml = File.ReadAllText(journal) }.SelectSingleNode("/Journal/Event");
			Assert.Equal(new[] { "CorrZ", "Z", "10231 10232 10245" }, new[] { ev.GetAttribute("Source"), ev.GetAttribute("Tag"),
				string.Join(" ", ev.SelectNodes("Write/@SN").Cast<XmlAttribute>().Select(a => a.Value)) });
		}

		/// <summary>
		/// Starts DMCal, enters Qэ and waits for the meters' flow to have been stable for a few samples.
		/// </summary>
		DMCalFrame StartDMCal(string name, string qe, out DMCal test)
		{
			Start(name);
			var t = test = Test<DMCal>(name);
			var frame = (DMCalFrame)t.Steps[0].Control;
			Ui.WaitFor(() => Ui.On(frame, () => frame.grid.Rows.Count) == 3);
			Ui.On(frame, () => Ui.Field<TextBox>(frame, "tbEtaFlow").Text = qe);
			Ui.WaitFor(() => t.AllStable && t.stableSamples >= 3);
			return frame;
		}

		void Click(DevicesGridFrame frame, string button)
		{
			// Single throws unless exactly one button in the frame's FlowLayoutPanels has that
			// text.
			Ui.On(frame, () => frame.Controls.OfType<FlowLayoutPanel>().SelectMany(p => p.Controls.OfType<Button>()).Single(b => b.Text == button).PerformClick());
		}

		[Fact]
		public void DMCalDirectMeasureShowsEachMetersFlowAndErrorAgainstTheReference()
		{
			DMCal test;
			var frame = StartDMCal("Измерение расхода", "12.5", out test);
			var rows = Ui.Field<List<MeasureData>>(test, "metersList");
			Assert.Equal(new[] { 10231, 10232, 10245 }, rows.Select(r => r.serialNo));
			for (int i = 0; i < 3; i++)
			{
				double q = new[] { 12.5, 12.6, 12.4 }[i];
				// Each meter's mean flow must lie within 0.5% of its expected 12.5, 12.6 or 12.4.
				// Its error must lie within 0.5 of (q - 12.5) / 12.5 × 100, which for 12.6 is
				// 0.8%.
				Assert.InRange(rows[i].Qavg.Value, q * 0.995, q * 1.005);
				Assert.InRange(rows[i].errAvg.Value, (q - 12.5) / 12.5 * 100 - 0.5, (q - 12.5) / 12.5 * 100 + 0.5);
			}
			Assert.Equal("Цена импульса: 10 л/имп.", Ui.On(frame, () => frame.labelC.Text));
			Click(frame, "Выход");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Contains("<Param ID=\"storedQe\" Value=\"12.5\" />", File.ReadAllText(Program.localProfileSettingsFile.Replace('\\', '/')));
		}

		[Fact]
		public void DMCalCalibrationAsksForCBelowQgrAndWritesTheCorrectedKNToTheSelectedMetersAndJournal()
		{
			Start("Юстировка");
			var test = Test<DMCal>("Юстировка");
			var frame = (DMCalFrame)test.Steps[0].Control;
			Ui.WaitFor(() => test.AllStable);
			// Flows of 1.34, 1.37 and 1.33 make the test ask for C in EnterCDialog. Accepting it
			// writes C = 1, and afterwards the run is no longer past three stable samples.
			for (int m = 0; m < 3; m++) SetTag(m, (int)SysTag.Q, new[] { 1.34f, 1.37f, 1.33f }[m]);
			Form c = Ui.WaitForm(f => f is EnterCDialog);
			Ui.On(c, () => ((Button)c.AcceptButton).PerformClick());
			Ui.WaitFor(() => (float)Tag(2, (int)SysTag.C) == 1f);
			Assert.False(test.AllStable && test.stableSamples > 3);

			Ui.On(frame, () => Ui.Field<TextBox>(frame, "tbEtaFlow").Text = "1.35");
			Ui.WaitFor(() => test.AllStable && test.stableSamples >= 3);
			Click(frame, "Qп");
			var rows = Ui.Field<List<MeasureData>>(test, "metersList");
			Ui.WaitFor(() => rows.All(r => !r.Warnings.HasFlag(CalWarnings.QpEmpty)));
			// Row 1 is left out, so only meters 0 and 2 get a new kN of 1.35 − Qp + old kN; for
			// example, with Qp 1.34, meter 0's 1.0005 becomes 1.0105, while meter 1 keeps 0.9991.
			rows[1].Enabled = false;
			Click(frame, "kN");
			Assert.Equal("При расходе Qэ= 1.35 м3/ч произведена юстировка коэффициента kN.\r\nПреобразователей отъюстировано: 2 из 3", Ui.MessagesShown().Last());
			Assert.Equal(new[] { 1.35 - rows[0].Qp.Value + 1.0005, 0.9991, 1.35 - rows[2].Qp.Value + 1.0016 },
				new[] { 0, 1, 2 }.Select(m => double.Parse((string)Tag(m, (int)SysTag.KN), System.Globalization.CultureInfo.InvariantCulture)), new Comparer(1e-6));
			XmlElement ev = (XmlElement)new XmlDocument() { InnerXml = File.ReadAllText(journal) }.SelectSingleNode("/Journal/Event");
			Assert.Equal(new[] { "DMCal", "KN", "1.35", "10231 10245" }, new[] { ev.GetAttribute("Source"), ev.GetAttribute("Tag"), ev.GetAttribute("Qe"),
				string.Join(" ", ev.SelectNodes("Write/@SN").Cast<XmlAttribute>().Select(a => a.Value)) });
			Click(frame, "Выход");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
		}

		/// <summary>
		/// Compares doubles within eps; GetHashCode gives 0 for every value, so values close enough
		/// are never kept apart by their hash.
		/// </summary>
		class Comparer : IEqualityComparer<double>
		{
			readonly double eps;
			public Comparer(double eps) { this.eps = eps; }
			public bool Equals(double a, double b) { return Math.Abs(a - b) < eps; }
			public int GetHashCode(double a) { return 0; }
		}

		[Fact]
		public void FlasherProgramsTheSampleHex()
		{
			using (var loaderLine = new Pty())
			{
				string pp = Program.localProfileSettingsFile.Replace('\\', '/');
				File.WriteAllText(pp, File.ReadAllText(pp).Replace("/tmp/technolog/loader", loaderLine.A));
				var loader = new Bootloader(loaderLine.B, "L10.02-F10");
				loader.Start();
				// as start.sh has it: the loader is there well before the program opens its port;
				// the second run finds it powered anew
				Thread.Sleep(3000);
				for (int run = 0; run < 2; run++)
				{
					Start("Прошивка");
					Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
					// Both runs must send every line of the hex file as a record and leave the
					// version text at that address in the simulator's memory.
					Assert.Equal(File.ReadAllLines(Ui.Path("Firmware/Lgk410.hex")).Length, loader.Records);
					Assert.Equal("F10.410v2.01", new string(Enumerable.Range(0, 12).Select(i => (char)loader.Memory[0x1D07FFE0u + (uint)i]).ToArray()));
				}
				loader.Stop();
			}
		}
	}
}
