using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Win;
using RadiusServer;
using Xunit;

namespace Tests.Comms
{
	/// <summary>
	/// Connections through the Radius server's stand-in, whose buses mk1/0 and mk1/1 are relayed to
	/// the A ends of two serial lines; the tests answer as the devices on the B ends.
	/// </summary>
	public class RadiusConnectionTests : IDisposable
	{
		readonly Pty line0 = new Pty(), line1 = new Pty();
		readonly ushort port;
		readonly BusServer server;

		public RadiusConnectionTests()
		{
			var l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			port = (ushort)((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			server = new BusServer(port, new Dictionary<string, string>() { { "user", "secret" }, { "other", "" } },
				new Dictionary<string, string>() { { "mk1/0", line0.A }, { "mk1/1", line1.A } }, TimeSpan.FromMilliseconds(300));
			server.Open();
		}

		public void Dispose()
		{
			server.Close();
			line0.Dispose();
			line1.Dispose();
		}

		RadiusConnection open(string user, string password, int line)
		{
			var conn = new RadiusConnection(2000, "127.0.0.1", port, user, password, "mk1", line);
			conn.Open();
			return conn;
		}

		[Fact]
		public void ExchangesDataOverTheBusAndOneLoginSharesOneSession()
		{
			using (var dev0 = Pty.Open(line0.B))
			using (var dev1 = Pty.Open(line1.B))
			using (var c0 = open("user", "secret", 0))
			using (var c1 = open("user", "secret", 1))
			{
				Assert.Equal(1, server.Sessions);
				Pty.Exchange(c0, dev0, "10 01 3F BF 16", "10 01 3F 47 00 01 77 16");
				Pty.Exchange(c1, dev1, "10 02 3F C0 16", "10 02 3F 48 16");
				c1.ReadTimeout = 300;
				Assert.Equal(CommError.TimeoutRead, Assert.Throws<ECommException>(() => c1.Read(new byte[8], 0, 8)).Error);

				// The session stays while one of its connections is open.
				c0.Close();
				Pty.Exchange(c1, dev1, "10 02 3F C0 16", "16");
				Assert.Equal(1, server.Sessions);
				c1.Close();
				Assert.Equal(0, server.Sessions);

				// A second close (Dispose after Close) leaves the newer session of the same login alone.
				c0.Open();
				c1.Dispose();
				using (var c2 = open("user", "secret", 1))
					Assert.Equal(1, server.Sessions);
			}
		}

		[Fact]
		public void TwoLoginsTakeTurnsOnOneBus()
		{
			var info = new List<Tuple<Connection, string>>();
			Action<Connection, Connection.MonitorEvent> watch = (c, e) => { lock (info) info.Add(Tuple.Create(c, e.info)); };
			Galsanor.Comms.Monitor.Instance.MonitorEvent += watch;
			try
			{
				using (var dev = Pty.Open(line0.B))
				using (var a = open("user", "secret", 0))
				using (var b = open("other", null, 0))
				{
					Assert.Equal(2, server.Sessions);
					Pty.Exchange(a, dev, "01", "02");
					// b waits in the queue until a's slot is over; the device's answer goes to b.
					Pty.Exchange(b, dev, "03", "04");
					// a gets the bus back after b's slot, and learns that someone else used it.
					Pty.Exchange(a, dev, "05", "06");
				}
			}
			finally
			{
				Galsanor.Comms.Monitor.Instance.MonitorEvent -= watch;
			}
			// Each waited once in the queue, and got the bus after the other.
			foreach (string user in new[] { "/user/", "/other/" })
				Assert.Equal(new[] { "ожидание шины, длина очереди 1", "шиной пользовался другой клиент" },
					info.Where(t => t.Item1.address.Contains(user) && t.Item2 != null && !t.Item2.StartsWith("соединение")).Select(t => t.Item2));
		}

		[Fact]
		public void WrongPasswordAndWrongRequestsAreRefused()
		{
			string result;
			Assert.False(RadiusConnection.TestConnection("127.0.0.1", port, "user", "wrong", out result));
			Assert.Equal("ошибка подключения к серверу Radius: неправильное имя пользователя или пароль", result);
			using (var conn = new RadiusConnection(2000, "127.0.0.1", port, "user", "wrong", "mk1", 0))
				Assert.Equal(CommError.OpenFail, Assert.Throws<ECommException>(() => conn.Open()).Error);
			Assert.True(RadiusConnection.TestConnection("127.0.0.1", port, "user", "secret", out result));
			Assert.Equal("OK", result);
			Assert.Equal(0, server.Sessions);

			using (var conn = open("user", "secret", 9))
			{
				var ex = Assert.Throws<ECommException>(() => conn.Write(new byte[1], 0, 1));
				Assert.Equal("неверный идентификатор адаптера/шины", ex.Message);
				// The by-session calls refuse a session they do not hold.
				ex = Assert.Throws<ECommException>(() => conn.interpretResult(RadiusManager.Send("no session", conn.rBusId, new byte[1])));
				Assert.Equal(CommError.RadiusError, ex.Error);
			}
		}

		[Fact]
		public void AddressSplitsAndCombines()
		{
			string host, user, password, adapter;
			ushort port;
			int line;
			RadiusConnection.SplitAddr("radius.local:8733/user:secret/mk1/7", out host, out port, out user, out password, out adapter, out line);
			Assert.Equal(new object[] { "radius.local", (ushort)8733, "user", "secret", "mk1", 7 }, new object[] { host, port, user, password, adapter, line });
			Assert.Equal("radius.local:8733/user/mk1/7", RadiusConnection.CombineAddr(host, port, user, adapter, line));
			RadiusConnection.SplitAddr(RadiusConnection.CombineAddr(host, port, user, adapter, line), out host, out port, out user, out password, out adapter, out line);
			Assert.Null(password);
			Assert.Equal(7, line);
			Assert.Throws<OverflowException>(() => RadiusConnection.SplitAddr("h:1/u/mk1/256", out host, out port, out user, out password, out adapter, out line));
		}
	}
}
