using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Galsanor.Comms;
using Galsanor.Comms.Connections;

namespace Tests.Comms
{
	/// <summary>
	/// A serial line: a socat pseudo-terminal pair, ends A and B (the process needs stubs/ptyline.so
	/// in LD_PRELOAD to open them as serial ports).
	/// </summary>
	sealed class Pty : IDisposable
	{
		public readonly string A, B;
		readonly Process socat;

		public Pty()
		{
			string dir = Path.Combine(Path.GetTempPath(), "pty" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			A = Path.Combine(dir, "a");
			B = Path.Combine(dir, "b");
			socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={A} pty,raw,echo=0,link={B}") { UseShellExecute = false });
			Ui.WaitFor(() => File.Exists(A) && File.Exists(B), 5000);
		}

		public static SerialPortConnection Open(string port, int readTimeout = 2000)
		{
			var conn = new SerialPortConnection(readTimeout, port, BaudRate.b9600, StopBits.One);
			conn.Open();
			return conn;
		}

		/// <summary>
		/// Reads exactly n bytes, whatever chunks they come in.
		/// </summary>
		public static byte[] Read(Connection conn, int n)
		{
			var buf = new byte[n];
			for (int got = 0; got < n; )
				got += conn.Read(buf, got, n - got);
			return buf;
		}

		/// <summary>
		/// conn sends the request to dev, which answers with the reply (both in hex).
		/// </summary>
		public static void Exchange(Connection conn, Connection dev, string request, string reply)
		{
			byte[] req = Hex(request), rep = Hex(reply);
			conn.Write(req, 0, req.Length);
			Xunit.Assert.Equal(req, Read(dev, req.Length));
			dev.Write(rep, 0, rep.Length);
			Xunit.Assert.Equal(rep, Read(conn, rep.Length));
		}

		public static byte[] Hex(string s)
		{
			return s.Split(' ').Select(b => Convert.ToByte(b, 16)).ToArray();
		}

		public void Dispose()
		{
			socat.Kill();
			socat.WaitForExit();
			Directory.Delete(Path.GetDirectoryName(A), true);
		}
	}
}
