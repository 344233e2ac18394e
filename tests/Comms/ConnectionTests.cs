/*
 * Drives a serial connection over a pseudo-terminal pair, prog for the program and dev for the
 * device, through a write, a read, a read timeout, a refused second open and a close. A handler on
 * the shared Monitor.Instance collects every event meanwhile and is removed in finally. Afterwards
 * prog's collected events are checked for their order, their data and the error text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Xunit;
using EvtType = Galsanor.Comms.Connections.Connection.MonitorEventType;

namespace Tests.Comms
{
	public class ConnectionTests
	{
		[Fact]
		public void SerialExchangeIsMonitoredAndSilenceTimesOut()
		{
			ECommException timeout;
			var events = new List<Tuple<Connection, Connection.MonitorEvent>>();
			Action<Connection, Connection.MonitorEvent> watch = (c, e) => { lock (events) events.Add(Tuple.Create(c, e)); };
			Monitor.Instance.MonitorEvent += watch;
			try
			{
				using (var pty = new Pty())
				using (var prog = Pty.Open(pty.A, 5000))
				using (var dev = Pty.Open(pty.B))
				{
					Assert.Equal(ConnectionState.Connected, prog.State);
					Assert.Contains(prog, Monitor.Instance.GetConnections());
					// Offset 1 and count 2 send only bytes 1 and 2, which is also all that the
					// exchangeOut event must carry.
					prog.Write(new byte[] { 0, 1, 2, 3 }, 1, 2);
					Assert.Equal(new byte[] { 1, 2 }, Pty.Read(dev, 2));
					dev.Write(new byte[] { 0x10, 0x16 }, 0, 2);
					Assert.Equal(new byte[] { 0x10, 0x16 }, Pty.Read(prog, 2));

					// A timeout set after the connection was made is the one that holds.
					prog.ReadTimeout = 300;
					var sw = Stopwatch.StartNew();
					timeout = Assert.Throws<ECommException>(() => prog.Read(new byte[8], 0, 8));
					// The 5000 given to Pty.Open lies far outside this window, so only the later
					// 300 ms can pass it.
					Assert.InRange(sw.ElapsedMilliseconds, 250, 1500);
					Assert.Equal(ExcSeverity.Transient, timeout.Severity);
					Assert.Equal(CommError.TimeoutRead, timeout.Error);

					// A second connection may not take a port that is in use.
					using (var other = new SerialPortConnection(500, pty.A, BaudRate.b9600, StopBits.One))
						Assert.Equal(CommError.OpenFail, Assert.Throws<ECommException>(() => other.Open()).Error);
					prog.Close();
					Assert.Equal(ConnectionState.Disconnected, prog.State);
				}
			}
			finally
			{
				Monitor.Instance.MonitorEvent -= watch;
			}
			// Keeps prog's events by their address; the failed open of other on the same port adds
			// none of its own, as the expected list shows.
			var progEvents = events.Where(t => t.Item2.address.EndsWith("/a")).Select(t => t.Item2).ToArray();
			Assert.Equal(new[] { EvtType.Other, EvtType.status, EvtType.exchangeOut, EvtType.exchangeIn, EvtType.error, EvtType.status },
				progEvents.Select(e => e.evtType).ToArray());
			Assert.Equal(new byte[] { 1, 2 }, progEvents[2].data);
			Assert.Equal(new byte[] { 0x10, 0x16 }, progEvents[3].data);
			Assert.Equal(timeout.Message, progEvents[4].info);
			Assert.DoesNotContain(events[0].Item1, Monitor.Instance.GetConnections());
		}
	}
}
