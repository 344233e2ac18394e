/*
 * Runs the second sample profile against one M4Line that listens on both an RS232 and a USB
 * pseudo-terminal, with an Sks6Stand on a third. The program is started with that profile in the
 * constructor and closed in Dispose, so each test only starts a named test and waits for its
 * status.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using DeviceSim;
using Technolog;
using Tests.Comms;
using Xunit;

namespace Tests.Technolog
{
	/// <summary>
	/// The sample СПТ940 profile against the meter stand-in on its RS232 and USB lines.
	/// </summary>
	public class Spt940Tests : IDisposable
	{
		readonly Pty rs232 = new Pty(), usb = new Pty(), standLine = new Pty();
		readonly M4Line meter;
		readonly Sks6Stand stand;
		readonly Thread program;
		readonly MainForm main;

		public Spt940Tests()
		{
			Ui.Reset();
			string pp = Program.localProfileSettingsFile.Replace('\\', '/');
			// "/tmp/technolog/spt940usb" is replaced before "/tmp/technolog/spt940", because the
			// shorter path is a prefix of the longer one and would otherwise turn it into rs232.A
			// followed by "usb".
			File.WriteAllText(pp, File.ReadAllText(pp).Replace("/tmp/technolog/spt940usb", usb.A).Replace("/tmp/technolog/spt940", rs232.A).Replace("/tmp/technolog/sks", standLine.A));
			// Passes both B ends as one comma-separated port list, so the same meter answers on
			// both lines.
			meter = new M4Line(rs232.B + "," + usb.B, Ui.Path("seeds/spt940.xml"));
			meter.Start();
			stand = new Sks6Stand(standLine.B);
			stand.Start();
			program = Ui.Main("/profile=" + Ui.Path("Profiles/Spt940.profile"));
			main = Ui.WaitMain();
		}

		public void Dispose()
		{
			Ui.Close(main);
			program.Join(10000);
			meter.Stop();
			stand.Stop();
			standLine.Dispose();
			rs232.Dispose();
			usb.Dispose();
			Ui.Reset();
		}

		[Fact]
		public void USBPortTestTalksToTheMeterOverUSB()
		{
			Ui.Start(main, "Интерфейс USB");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
		}

		[Fact]
		public void CalculationsRunAnArchiveIntervalWithTheStand()
		{
			Ui.Start(main, "Вычисления");
			// Allows 120 seconds, because the test runs through an archive interval.
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main, 120000));
			Assert.Equal(new object[] { "23-59-59", "31-12-13", 0u }, new[] { 7, 8, 34 }.Select(t => meter.Devices[0].Get(Tuple.Create(0, t))).ToArray());
			// The stand has to have sent 1000 pulses on channel 0 and 500 on channel 1.
			Assert.Equal(new[] { 1000, 500 }, new[] { stand.Pulses(0), stand.Pulses(1) });
		}

		[Fact]
		public void FlasherWritesTheImagePageByPageAndRefusesAnotherDevicesFile()
		{
			byte[] image = File.ReadAllBytes(Ui.Path("Firmware/Spt940.bin"));
			// as DeviceSim shows the writes
			int pages = 0;
			// Counts every write at ordinal 32768 or above as one written page.
			meter.Written += (d, ch, ord, v) => { if (ord >= 32768) pages++; };
			Ui.Start(main, "Прошивка");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			// Integer division by 2048 gives the expected page count; for example, a 6144-byte
			// image gives 3 pages.
			Assert.Equal(image.Length / 2048, pages);
			// The written pages, concatenated in key order, have to equal the image byte for byte.
			Assert.Equal(image, meter.Devices[0].FirmwarePages.Values.SelectMany(p => p));
			Assert.Equal("Галсанор СПТ940 940 v1.3.0", meter.Devices[0].Get(Tuple.Create(0, 0x2060)));

			// Setting one byte to '1' makes the flasher report ident 941 and refuse the file.
			image[393152 + 2] = (byte)'1';
			string other = Ui.Path("Firmware/Other.bin");
			File.WriteAllBytes(other, image);
			// global:: is needed because the Tests.Technolog namespace hides the top-level
			// Technolog namespace here.
			Program.CurrentTestSet.AllTests.OfType<global::Technolog.Spt940.Flasher>().Single().firmwarePath = new RelativeFilename(other);
			Ui.Start(main, "Прошивка");
			Ui.WaitRunEnd(main);
			Assert.Equal("Ошибка: идентификатор загружаемого ПО (941) не соответствует целевому прибору", Ui.State(main, "Прошивка"));
		}
	}
}
