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
		readonly Pty rs232 = new Pty(), usb = new Pty();
		readonly M4Line meter;
		readonly Thread program;
		readonly MainForm main;

		public Spt940Tests()
		{
			Ui.Reset();
			string pp = Program.localProfileSettingsFile.Replace('\\', '/');
			File.WriteAllText(pp, File.ReadAllText(pp).Replace("/tmp/technolog/spt940usb", usb.A).Replace("/tmp/technolog/spt940", rs232.A));
			meter = new M4Line(rs232.B + "," + usb.B, Ui.Path("seeds/spt940.xml"));
			meter.Start();
			program = Ui.Main("/profile=" + Ui.Path("Profiles/Spt940.profile"));
			main = Ui.WaitMain();
		}

		public void Dispose()
		{
			Ui.Close(main);
			program.Join(10000);
			meter.Stop();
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
		public void FlasherWritesTheImagePageByPageAndRefusesAnotherDevicesFile()
		{
			byte[] image = File.ReadAllBytes(Ui.Path("Firmware/Spt940.bin"));
			Ui.Start(main, "Прошивка");
			Assert.Equal("Проверка завершена успешно", Ui.WaitRunEnd(main));
			Assert.Equal(image, meter.Devices[0].FirmwarePages.Values.SelectMany(p => p));
			Assert.Equal("Галсанор СПТ940 940 v1.3.0", meter.Devices[0].Get(Tuple.Create(0, 0x2060)));

			image[393152 + 2] = (byte)'1';
			string other = Ui.Path("Firmware/Other.bin");
			File.WriteAllBytes(other, image);
			Program.CurrentTestSet.AllTests.OfType<global::Technolog.Spt940.Flasher>().Single().firmwarePath = new RelativeFilename(other);
			Ui.Start(main, "Прошивка");
			Ui.WaitRunEnd(main);
			Assert.Equal("Ошибка: идентификатор загружаемого ПО (941) не соответствует целевому прибору", Ui.State(main, "Прошивка"));
		}
	}
}
