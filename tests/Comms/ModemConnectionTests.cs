using System;
using System.IO;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Win;
using JulMar.Atapi;
using Xunit;

namespace Tests.Comms
{
	/// <summary>
	/// Calls through the TAPI stand-in, whose lines are those of the file in ATAPI_LINES.
	/// </summary>
	public class ModemConnectionTests : IDisposable
	{
		const string modem = "Stand-in Modem";
		static readonly string lines = Path.Combine(Path.GetTempPath(), "atapi-lines-" + Guid.NewGuid().ToString("N") + ".txt");

		static ModemConnectionTests()
		{
			Environment.SetEnvironmentVariable("ATAPI_LINES", lines);
		}

		public void Dispose()
		{
			File.Delete(lines);
		}

		/// <summary>
		/// 5550000 is busy; 5551234 reaches the device on port, or no one when port is null.
		/// </summary>
		static void setLines(string port)
		{
			File.WriteAllText(lines, modem + ";5550000;Busy\n" + (port == null ? "" : modem + ";5551234;" + port + "\n"));
		}

		[Fact]
		public void DialsAndExchangesDataWithTheDevice()
		{
			using (var pty = new Pty())
			using (var dev = Pty.Open(pty.B))
			using (var conn = new ModemConnection(2000, modem, "5551234"))
			{
				setLines(pty.A);
				conn.Open();
				Pty.Exchange(conn, dev, "10 01 3F BF 16", "10 01 3F 47 00 01 77 16");

				conn.ReadTimeout = 300;
				Assert.Equal(CommError.TimeoutRead, Assert.Throws<ECommException>(() => conn.Read(new byte[8], 0, 8)).Error);
				// One modem carries one call, whatever the number.
				using (var other = new ModemConnection(500, modem, "5550000"))
					Assert.Equal(CommError.OpenFail, Assert.Throws<ECommException>(() => other.Open()).Error);

				// Closing hangs up: the device's line is free for the next call.
				conn.Close();
				conn.Open();
				Pty.Exchange(conn, dev, "10 01 3F BF 16", "55");
			}
		}

		[Fact]
		public void FailedCallIsExplainedAndReleasesTheModem()
		{
			setLines(null);
			using (var conn = new ModemConnection(2000, modem, "5550000"))
			{
				var busy = Assert.Throws<ECommException>(() => conn.Open());
				Assert.Equal("номер занят (Busy)", busy.Message);
				Assert.Equal(busy.Message, conn.DisconnectReason);
				Assert.Equal(DisconnectModes.Busy, conn.DisconnectMode);
				Assert.Equal(ExcSeverity.Critical, busy.Severity);
				Assert.Equal(ConnectionState.Disconnected, conn.State);
				Assert.False(ModemManager.Instance.GetModemByName(modem).Line.IsOpen);
			}
			using (var conn = new ModemConnection(2000, modem, "5559999"))
			{
				Assert.Equal("номер не отвечает (NoAnswer)", Assert.Throws<ECommException>(() => conn.Open()).Message);
				Assert.Equal("номер не отвечает (NoAnswer)", conn.DisconnectReason);
			}
			using (var conn = new ModemConnection(2000, "No Such Modem", "5551234"))
				Assert.Equal("модем \"No Such Modem\" отключен или не установлен", Assert.Throws<ECommException>(() => conn.Open()).Message);
		}
	}
}
