/*
 * Drives the program's M4 tests end to end against an M4Line meter on one pseudo-terminal and an
 * Sks6Stand on another. The constructor rewrites the local profile settings so the program's port
 * paths point at each Pty's A end, while the simulators open the B ends. Each test starts the main
 * form lazily through Start, runs one named test, waits for the run's final status text, then
 * checks the meter's tags through Tag and SetTag or the test object found by type in the current
 * test set. Ui.Reset runs in both the constructor and Dispose, so no UI state carries over between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DeviceSim;
using Galsanor.Meters;
using Technolog;
using Technolog.M4T;
using Tests.Comms;
using Xunit;

namespace Tests.Technolog
{
	/// <summary>
	/// The sample СПТ944 profile's M4 tests against the meter stand-in on a pseudo-terminal.
	/// </summary>
	public class M4Tests : IDisposable
	{
		/// <summary>
		/// Each Pty has two ends: A is written into the profile settings for the program to open,
		/// and B is opened by the simulator.
		/// </summary>
		readonly Pty line = new Pty(), standLine = new Pty();
		readonly M4Line meter;
		readonly Sks6Stand stand;
		/// <summary>
		/// Null until the first Start and then reused, so a test can run the same test again in one
		/// program session; Dispose closes it only if it was opened.
		/// </summary>
		MainForm main;

		public M4Tests()
		{
			Ui.Reset();
			string pp = Program.localProfileSettingsFile.Replace('\\', '/');
			// The rewrite has to happen before the program starts, because the program reads these
			// paths when it starts.
			File.WriteAllText(pp, File.ReadAllText(pp).Replace("/tmp/technolog/meter", line.A).Replace("/tmp/technolog/sks", standLine.A));
			meter = new M4Line(line.B, Ui.Path("seeds/spt944.xml"));
			meter.Start();
			stand = new Sks6Stand(standLine.B);
			stand.Start();
		}

		public void Dispose()
		{
			if (main != null) Ui.Close(main);
			meter.Stop();
			stand.Stop();
			line.Dispose();
			standLine.Dispose();
			Ui.Reset();
		}

		/// <summary>
		/// Every tag helper goes through the first device on the line.
		/// </summary>
		M4Device Meter { get { return meter.Devices[0]; } }

		/// <summary>
		/// Tags are keyed by (channel, ordinal) tuples, and channel defaults to 0; for example,
		/// Tag(31, 1) reads ordinal 31 on channel 1.
		/// </summary>
		object Tag(int ordinal, int channel = 0)
		{
			return Meter.Get(Tuple.Create(channel, ordinal));
		}

		/// <summary>
		/// Writes only on channel 0.
		/// </summary>
		void SetTag(int ordinal, object value)
		{
			Meter.Set(Tuple.Create(0, ordinal), value);
		}

		/// <summary>
		/// Single throws unless the profile holds exactly one test of type T, so each lookup also
		/// checks that.
		/// </summary>
		T Test<T>() where T : Test
		{
			return Program.CurrentTestSet.AllTests.OfType<T>().Single();
		}

		string Step(Test test, int index)
		{
			// The step control's text is read through Ui.On, because WinForms controls may only be
			// touched on their owning thread.
			return Ui.On(main, () => test.Steps[index].Control.Text);
		}

		/// <summary>
		/// Starts the program and runs the named test of the sample profile.
		/// </summary>
		void Start(string test)
		{
			if (main == null)
			{
				Ui.Main();
				main = Ui.WaitMain();
			}
			Ui.Start(main, test);
		}

		[Fact]
		public void SerialNumberGivesTheModuleItsIdentity()
		{
			Start("Заводской номер");
			Form entry = Ui.WaitForm(f => f is SerialNumberEntryForm);
			Ui.On(entry, () =>
			{
				// The text is set and the accept button clicked inside one Ui.On call, so the
				// click sees the entered text.
				Ui.Field<TextBox>(entry, "tbSerial").Text = "12345";
				((Button)entry.AcceptButton).PerformClick();
			});
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			// The entered digits "12345" have to come back as the number 0x12345, and the next
			// ordinal has to read 1.
			Assert.Equal(new object[] { 0x12345u, 1u }, new[] { Tag(0x2040), Tag(0x2041) });
			// new Guid(byte[]) accepts only 16 bytes, so the module tag has to be 16 bytes long,
			// and its last byte has to equal Checksum8 of the module starting at 0 with 15.
			byte[] module = (byte[])Tag(0x2042);
			Assert.Equal(Galsanor4.Checksum8(module, 0, 15), module[15]);
			Assert.Equal(new Guid(module).ToString(), Test<SerialNumber>().ModuleId);
		}

		[Fact]
		public void DatabaseLoaderWritesTheDatabaseAndRefusesAnotherDevicesFile()
		{
			// The serial is preset to 0x42, and after loading, tag 9 has to read "00042".
			SetTag(0x2040, 0x42u);
			Start("База данных");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Equal(new object[] { 5.5f, "00042", "", 100f, 1u }, new[] { Tag(10), Tag(9), Tag(12), Tag(31, 1), Tag(34, 2) });

			string other = Ui.Path("Databases/Other.xdb");
			// The copy differs only in its TargetDevice attribute, so a refusal can come only from
			// the device-type check.
			File.WriteAllText(other, File.ReadAllText(Ui.Path("Databases/Spt944.xdb")).Replace("TargetDevice=\"СПТ944\"", "TargetDevice=\"СПТ940\""));
			// The file is swapped on the live test object, and Ui.Start is called directly because
			// main already exists.
			Test<DatabaseLoader>().databaseFile = new RelativeFilename(other);
			Ui.Start(main, "База данных");
			Assert.Equal("Проверка завершена с ошибками", Ui.WaitRunEnd(main));
			Assert.Equal("Ошибка: несоответствие файла базы данных типу прибора", Ui.State(main, "База данных"));
		}

		[Fact]
		public void DiagnosticsShowsTheTag()
		{
			Start("Диагностика");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Contains("05 00 00 00 00 00 00 80", Ui.On(main, () => Ui.Field<TextBox>(Test<Diagnostics>().Steps[0].Control, "memo").Text));
		}

		[Fact]
		public void InterfaceTestRunsAtTheHigherRateAndGoesBack()
		{
			var rates = new List<object>();
			// Records every write to ordinal 0x2050 in order, so the expected { 9600, 2400 } shows
			// the rate was raised first and then restored.
			meter.Written += (d, ch, ord, v) => { if (ord == 0x2050) rates.Add(v); };
			Start("Интерфейс");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Equal(new object[] { 9600u, 2400u }, rates);
		}

		[Fact]
		public void TimeMeasurePassesOnlyWhenTheStandsFrequencyIsInRange()
		{
			Start("Частота");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Equal("625.0", Test<TimeMeasure>().F1);

			// Changing sks_F0 on the live test object moves the measured F1 to 312.5, which has to
			// fall outside the accepted range.
			Test<TimeMeasure>().sks_F0 = 312.5;
			Ui.Start(main, "Частота");
			Assert.Equal("Проверка завершена с ошибками", Ui.WaitRunEnd(main));
			Assert.Equal("Ошибка: Выход измерений за границы диапазона", Ui.State(main, "Частота"));
			Assert.Equal("312.5", Test<TimeMeasure>().F1);
		}

		/// <summary>
		/// An Intel HEX line of data at addr (the low 16 bits) with its checksum.
		/// </summary>
		static string HexRecord(int addr, byte[] data)
		{
			// Record layout: byte count, address high byte, address low byte, record type 0, then
			// the data; the byte casts keep only the low 16 bits of addr.
			var b = new List<byte> { (byte)data.Length, (byte)(addr >> 8), (byte)addr, 0 };
			b.AddRange(data);
			// The checksum is the two's complement of the byte sum. For example, addr 0 with data
			// {1} gives bytes 01 00 00 00 01, which sum to 2, and (byte)-2 is 0xFE, so the record
			// is ":0100000001FE".
			b.Add((byte)-b.Sum(x => x));
			return ":" + BitConverter.ToString(b.ToArray()).Replace("-", "");
		}

		[Fact]
		public void FlasherProgramsTheLoaderAndRefusesABadIdentOrChecksum()
		{
			// using disposes the loader's Pty even when an assertion throws.
			using (var loaderLine = new Pty())
			{
				string pp = Program.localProfileSettingsFile.Replace('\\', '/');
				File.WriteAllText(pp, File.ReadAllText(pp).Replace("/tmp/technolog/loader", loaderLine.A));
				var loader = new Bootloader(loaderLine.B, "L99.05-F10");
				loader.Start();
				// as start.sh has it: the loader is there well before the program opens its port
				Thread.Sleep(3000);
				string[] hex = File.ReadAllLines(Ui.Path("Firmware/Spt944.hex"));
				Start("Прошивка");
				Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
				// Every hex line has to reach the loader as one record.
				Assert.Equal(hex.Length, loader.Records);
				// Reads 12 bytes from loader memory at 0x1D07FFE0 as characters and compares them
				// with the firmware ident.
				Assert.Equal("F10.944v1.02", new string(Enumerable.Range(0, 12).Select(i => (char)loader.Memory[0x1D07FFE0u + (uint)i]).ToArray()));
				Assert.Contains("Программирование завершено", Ui.MessagesShown());

				// another ident, then a changed byte of the program
				string bad = Ui.Path("Firmware/Bad.hex");
				// A type 04 record sets the upper address bits, so the record after it, rewritten
				// at offset 0xFFE0, lands at the address read above. If no line matches, FindIndex
				// gives -1 and the index becomes 0.
				int identLine = Array.FindIndex(hex, l => l.StartsWith(":020000041D07")) + 1;
				var cases = new[] {
					Tuple.Create(identLine, HexRecord(0xFFE0, System.Text.Encoding.ASCII.GetBytes("F20.944v1.02")), "Ошибка: недопустимый идентификатор загружаемого ПО: F20.944v1.02"),
					Tuple.Create(1, HexRecord(0, new byte[] { 1 }), "Ошибка: Ошибка контрольной суммы загружаемого ПО") };
				foreach (var c in cases)
				{
					// Cloning makes each case start from the unmodified lines.
					string[] changed = (string[])hex.Clone();
					changed[c.Item1] = c.Item2;
					File.WriteAllLines(bad, changed);
					Test<Flasher>().firmwarePath = new RelativeFilename(bad);
					// Answers No to any question the flasher asks, so a bad file is never sent and
					// Records has to stay 0.
					Ui.Answer = DialogResult.No;
					Ui.Start(main, "Прошивка");
					Assert.Equal("Проверка завершена с ошибками", Ui.WaitRunEnd(main));
					Assert.Equal(c.Item3, Ui.State(main, "Прошивка"));
					Assert.Equal(0, loader.Records);
				}
				// Shows that the checksum case asked whether to load anyway, and that the No
				// answer declined it.
				Assert.Contains("Ошибка контрольной суммы загружаемого ПО\r\nВсе равно загрузить?", Ui.MessagesShown());
				loader.Stop();
			}
		}

		[Fact]
		public void FlashEraseFormatsTheFlash()
		{
			Start("Форматирование FLASH");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Equal("OK", Step(Test<FlashErase>(), 2));
		}

		[Fact]
		public void SwitchCheckFollowsTheKeyAndStopEndsTheWait()
		{
			Start("Ключ защиты");
			SwitchCheck test = Test<SwitchCheck>();
			// Each WaitFor polls the step prompt, and setting tag 8227 to 1 and then 0 moves the
			// test through its two prompts.
			Ui.WaitFor(() => Step(test, 0).StartsWith("Замкните ключ"));
			SetTag(8227, 1u);
			Ui.WaitFor(() => Step(test, 1).StartsWith("Разомкните ключ"));
			SetTag(8227, 0u);
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));

			Ui.Start(main, "Ключ защиты");
			Ui.WaitFor(() => Step(test, 0).StartsWith("Замкните ключ"));
			// Clicks Stop on the UI thread while the test is still waiting, so the run has to end
			// cancelled rather than failed.
			Ui.On(main, () => Ui.Field<ToolStripButton>(main, "btnStop").PerformClick());
			Assert.Equal("Проверка отменена", Ui.WaitRunEnd(main));
			Assert.Equal("Отменено", Ui.State(main, "Ключ защиты"));
		}

		[Fact]
		public void SwitchCheckRefusesAValueThatIsNoKeyState()
		{
			// The value 5 is preset before the run, and the refusal message has to quote both the
			// ordinal and the value.
			SetTag(8227, 5u);
			Start("Ключ защиты");
			Ui.WaitRunEnd(main);
			Assert.Equal("Ошибка: недопустимое значение переменной 8227 (Защита) : '5'", Ui.State(main, "Ключ защиты"));
		}

		[Fact]
		public void CheckSNTellsGenuineBarcodesFromForgedAndOtherDevices()
		{
			Start("Штрихкод");
			CheckSNFrame frame = (CheckSNFrame)Test<CheckSN>().Steps[0].Control;
			TextBox result = Ui.Field<TextBox>(frame, "tbResult");
			// a genuine one (README), the same forged, a genuine СПТ941's
			var cases = new[] {
				Tuple.Create("9440000010123453020", "Проверка подлинности: OK", "Заводской номер:  \t012345"),
				Tuple.Create("9440000010123450000", "Проверка подлинности: ПОДДЕЛКА", "Заводской номер:  \t012345"),
				Tuple.Create("9410000010543216195", "Проверка подлинности: ?", "Ошибка: штрихкод другого типа прибора: 941") };
			foreach (var c in cases)
			{
				// Waits for the code box to be enabled before each code, so the frame has finished
				// with the previous one.
				Ui.WaitFor(() => Ui.On(frame, () => Ui.Field<TextBox>(frame, "tbCode").Enabled));
				Ui.On(frame, () =>
				{
					Ui.Field<TextBox>(frame, "tbCode").Text = c.Item1;
					// Calls the KeyDown handler by name with an Enter key and a null sender,
					// instead of sending a real keystroke.
					Ui.Call(frame, "tbCode_KeyDown", null, new KeyEventArgs(Keys.Enter));
				});
				Ui.WaitFor(() => Ui.On(frame, () => result.Text).Contains("Проверка подлинности"));
				Assert.Contains(c.Item2, Ui.On(frame, () => result.Text));
				Assert.Contains(c.Item3, Ui.On(frame, () => result.Text));
				// Clearing the result keeps the next case's wait from matching this case's text.
				Ui.On(frame, () => result.Clear());
			}
			// Exiting the frame ends the test successfully, even after a forged code and another
			// device's code.
			Ui.On(frame, () => Ui.Field<Button>(frame, "btnExit").PerformClick());
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
		}

		[Fact]
		public void AnotherDeviceTypeIsRefusedAtConnect()
		{
			// Changes the simulated device's ident before the program connects, so the refusal has
			// to come at connect time.
			Meter.Ident[0] = 0x40;
			Start("Диагностика");
			Ui.WaitRunEnd(main);
			Assert.Equal("Ошибка: тип подключенного прибора не соответствует профилю", Ui.State(main, "Диагностика"));
		}
	}
}
