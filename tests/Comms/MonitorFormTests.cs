/*
 * Tests MonitorForm through the Ui helper, which runs calls on the form's thread. Events reach the
 * form either live, from connections on a pseudo-terminal pair through a Monitor.Instance handler,
 * or built by evt, and the grid is then read cell by cell. Private handlers of the form are
 * invoked by name, and toolbar buttons are clicked with their file dialogs answered through
 * reflection. In the rows read here, column 0 holds the event itself, 1 its timestamp, 2 a
 * relative time, 4 the data in hex and 5 its byte count, while column 6 is the decode button.
 * Every test gets a new form, which Dispose closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Win;
using Xunit;
using EvtType = Galsanor.Comms.Connections.Connection.MonitorEventType;

namespace Tests.Comms
{
	public class MonitorFormTests : IDisposable
	{
		/// <summary>
		/// Field initialisers run before the constructor, so the form is already shown when dgv is
		/// looked up.
		/// </summary>
		readonly MonitorForm form = Ui.Show(() => new MonitorForm());
		readonly DataGridView dgv;

		public MonitorFormTests() { dgv = Ui.Field<DataGridView>(form, "dgv"); }
		public void Dispose() { Ui.On(form, () => form.Close()); }

		object[][] rows()
		{
			return Ui.On(form, () => dgv.Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray()).ToArray());
		}

		object[][] waitRows(int n)
		{
			// Waiting for the count alone could return while rows are still arriving; after the
			// pause a late row shows in the returned array, where the caller's assertions see it.
			Ui.WaitFor(() => rows().Length == n, 5000);
			Thread.Sleep(600);  // nothing more comes
			return rows();
		}

		static Connection.MonitorEvent evt(EvtType type, string hex, string info = null)
		{
			return new Connection.MonitorEvent() { timestamp = DateTime.Now, evtType = type, address = "COM1", data = hex == null ? null : Pty.Hex(hex), info = info };
		}

		/// <summary>
		/// Runs the form's own formatting handler on a hex cell whose style starts black, so
		/// getting black back means the handler set no colour for that row.
		/// </summary>
		Color colour(int row)
		{
			var e = new DataGridViewCellFormattingEventArgs(4, row, null, typeof(string), new DataGridViewCellStyle() { ForeColor = Color.Black });
			Ui.On(form, () => Ui.Call(form, "dgv_CellFormatting", dgv, e));
			return e.CellStyle.ForeColor;
		}

		[Fact]
		public void RowsShowTheTrafficOfAConnection()
		{
			using (var pty = new Pty())
			using (var prog = Pty.Open(pty.A))
			using (var dev = Pty.Open(pty.B))
			{
				// Only prog's events go to the form; dev's side of the same exchange would
				// otherwise add rows of its own.
				Action<Connection, Connection.MonitorEvent> feed = (c, e) => { if (c == prog) form.AddEvent(e); };
				Galsanor.Comms.Monitor.Instance.MonitorEvent += feed;
				try
				{
					// Received before anything was sent; then a request, its reply in two chunks, and
					// after a silence one more chunk.
					dev.Write(Pty.Hex("AA BB"), 0, 2);
					Pty.Read(prog, 2);
					prog.Write(Pty.Hex("10 01 3F BF 16"), 0, 5);
					Pty.Read(dev, 5);
					dev.Write(Pty.Hex("10 01 3F 47"), 0, 4);
					Pty.Read(prog, 4);
					dev.Write(Pty.Hex("00 01 77 16"), 0, 4);
					Pty.Read(prog, 4);
					// Waiting for the three rows puts a pause before CC, so CC makes a fourth row
					// instead of joining the reply, whose two chunks share one row.
					waitRows(3);
					dev.Write(Pty.Hex("CC"), 0, 1);
					Pty.Read(prog, 1);
				}
				finally
				{
					Galsanor.Comms.Monitor.Instance.MonitorEvent -= feed;
				}
			}
			var r = waitRows(4);
			Assert.Equal(new[] { "AA BB", "10 01 3F BF 16", "10 01 3F 47 00 01 77 16", "CC" }, r.Select(x => ((string)x[4]).Trim()).ToArray());
			// Byte counts per row: 2, 5, 4 + 4 = 8 for the joined reply, and 1.
			Assert.Equal(new[] { "2", "5", "8", "1" }, r.Select(x => (string)x[5]).ToArray());
			Assert.Equal(new[] { Color.Blue, Color.DarkRed, Color.Blue, Color.Blue }, Enumerable.Range(0, 4).Select(colour).ToArray());
			var events = r.Select(x => (Connection.MonitorEvent)x[0]).ToArray();
			Assert.Equal(Pty.Hex("10 01 3F 47 00 01 77 16"), events[2].data);
			Assert.All(r, x => Assert.Equal(((Connection.MonitorEvent)x[0]).timestamp, x[1]));
			Assert.True(events[0].timestamp < events[1].timestamp && events[2].timestamp < events[3].timestamp);
			// Only the form of the relative time is checked, a plus sign, a number and three
			// decimals, not its value.
			Assert.Matches(@"^\+\d+\.\d{3}$", (string)r[1][2]);
		}

		[Fact]
		public void FilterShowsTheRowsOfTheChosenConnection()
		{
			using (Pty one = new Pty(), two = new Pty())
			using (Connection a = Pty.Open(one.A), b = Pty.Open(two.A))
			{
				// Only exchangeOut events are fed, one row per write, from two connections whose
				// addresses become the filter's entries.
				Action<Connection, Connection.MonitorEvent> feed = (c, e) => { if (e.evtType == EvtType.exchangeOut) form.AddEvent(e); };
				Galsanor.Comms.Monitor.Instance.MonitorEvent += feed;
				Func<string[]> shown = () => Ui.On(form, () => dgv.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Select(r => ((string)r.Cells[4].Value).Trim()).ToArray());
				var filter = Ui.Field<ToolStripComboBox>(form, "filterComboBox");
				try
				{
					a.Write(Pty.Hex("01"), 0, 1);
					b.Write(Pty.Hex("02"), 0, 1);
					waitRows(2);
					Ui.On(form, () => filter.ComboBox.DroppedDown = true);
					object[] items = Ui.On(form, () => filter.Items.Cast<object>().ToArray());
					Assert.Equal("[все]", items[0]);
					Assert.Subset(new HashSet<object>(items), new HashSet<object> { one.A, two.A });
					Ui.On(form, () => { filter.ComboBox.DroppedDown = false; filter.SelectedItem = one.A; });
					Assert.Equal(new[] { "01" }, shown());
					// Rows added while one.A is chosen obey the filter too; choosing index 0, the
					// first entry, shows every row again.
					a.Write(Pty.Hex("03"), 0, 1);
					b.Write(Pty.Hex("04"), 0, 1);
					waitRows(4);
					Assert.Equal(new[] { "01", "03" }, shown());
					Ui.On(form, () => filter.SelectedIndex = 0);
					Assert.Equal(new[] { "01", "02", "03", "04" }, shown());
				}
				finally
				{
					Galsanor.Comms.Monitor.Instance.MonitorEvent -= feed;
				}
			}
		}

		string decode(int row)
		{
			// NotepadHelper names the file after the product; it is the newest text file there.
			Ui.On(form, () => Ui.Call(form, "dgv_CellClick", dgv, new DataGridViewCellEventArgs(6, row)));
			return File.ReadAllText(new DirectoryInfo(Path.GetTempPath()).GetFiles("*.txt").OrderBy(f => f.LastWriteTimeUtc).Last().FullName);
		}

		[Fact]
		public void RowButtonDecodesM4AndSPBusPackets()
		{
			form.AddEvent(evt(EvtType.exchangeOut, "10 01 90 05 00 06 00 72 4A 03 00 40 20 B6 31"));
			form.AddEvent(evt(EvtType.exchangeIn, "10 01 90 05 00 18 00 72 4A 03 00 40 20 41 04 39 30 00 00 04 03 41 42 43 4B 02 05 00 46 01 00 75 6D"));
			form.AddEvent(evt(EvtType.exchangeOut, "10 01 01 00 10 1F 1D 10 02 09 30 09 36 35 0C 10 03 EF 67"));
			form.AddEvent(evt(EvtType.exchangeIn, "10 01 00 01 10 1F 03 10 02 09 31 32 2E 35 09 8C 8F A0 0C 10 03 92 3F"));
			form.AddEvent(evt(EvtType.exchangeOut, "10 01 3F 47 00 01 77 16"));
			form.AddEvent(evt(EvtType.exchangeOut, "10 01 3F 05 BB 16"));
			// Each event makes its own row here; two outgoing packets in a row stay two rows,
			// while in the save test two incoming chunks share one.
			waitRows(6);

			// Row 1 is the M4 reply, row 3 the SP-bus reply whose CRC check fails, row 2 its
			// request, and rows 4 and 5 the two short outgoing packets checked by CS8.
			string m4 = decode(1);
			Assert.Contains("пакет M4 ext", m4);
			Assert.Contains("Функция: 0x72 - GetTable", m4);
			foreach (string tag in new[] { "0x4A(PNUM): '00 40 20'", "0x41(UInt32): '12345'", "0x04(OCTET STRING): '41 42 43'", "0x4B(FLAGS_16): '5,0'", "0x46(ACK): '0'" })
				Assert.Contains("тэг " + tag, m4);
			Assert.Contains("CRC16: 0x756D OK", m4);

			string spbus = decode(3);
			Assert.Contains("src 0x01 -> dst 0x00", spbus);
			Assert.Contains("Функция: 0x03 - ParamValues", spbus);
			Assert.Contains("'12.5', 'МПа'", spbus);
			Assert.Contains("CRC16 0x923F FAIL", spbus);
			Assert.Contains("CRC16 0xEF67 OK", decode(2));

			string legacy = decode(4);
			Assert.Contains("пакет M4 legacy", legacy);
			Assert.Contains("CS8: 0x77 OK", legacy);
			Assert.Contains("CS8: 0xBB FAIL (ожидаемое 0xBA)", decode(5));
		}

		/// <summary>
		/// Waits for the dialog's form, takes the FileDialog from its private owner field, types
		/// the path and calls its private open/save handler, so it depends on these members of the
		/// FileDialog implementation in use.
		/// </summary>
		static void answerFileDialog(string path)
		{
			Form f = Ui.WaitForm(x => x.GetType().Name == "DialogForm");
			var dlg = f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
			Ui.On(f, () =>
			{
				((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg)).Text = path;
				typeof(FileDialog).GetMethod("OnClickOpenSaveButton", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dlg, new object[] { null, EventArgs.Empty });
			});
		}

		void click(string button, string path)
		{
			// BeginInvoke returns at once: the click opens a modal dialog, and a blocking call
			// would wait until the dialog closed, which only answerFileDialog on this thread
			// brings about.
			form.BeginInvoke(new Action(() => Ui.Field<ToolStripButton>(form, button).PerformClick()));
			if (path != null)
				answerFileDialog(path);
		}

		[Fact]
		public void SavedEventsLoadAndSaveAgain()
		{
			string dir = Path.Combine(Path.GetTempPath(), "mevt" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			form.AddEvent(evt(EvtType.Other, null, "@ Baudrate = 9600"));
			form.AddEvent(evt(EvtType.status, null, "соединение открыто"));
			form.AddEvent(evt(EvtType.exchangeOut, "10 01 3F BF 16"));
			form.AddEvent(evt(EvtType.exchangeIn, "10 01 3F"));
			form.AddEvent(evt(EvtType.exchangeIn, "47 00 01 77 16"));
			// Five events make four rows because the two incoming chunks join; column 0, the event
			// object, is left out of the comparison.
			var shown = waitRows(4).Select(x => x.Skip(1)).ToArray();

			click("toolStripButtonSave", Path.Combine(dir, "a.mevt"));
			Ui.WaitFor(() => File.Exists(Path.Combine(dir, "a.mevt")));
			click("clearToolStripButton", null);
			waitRows(0);

			click("toolStripButtonLoad", Path.Combine(dir, "a.mevt"));
			Assert.Equal(shown, waitRows(4).Select(x => x.Skip(1)).ToArray());
			// Events of a type without a colour of their own keep the grid's.
			Assert.Equal(new[] { Color.Black, Color.Green, Color.DarkRed, Color.Blue }, Enumerable.Range(0, 4).Select(colour).ToArray());
			click("toolStripButtonSave", Path.Combine(dir, "b.mevt"));
			// Waits for the file to have content and then a little longer, so that it is read only
			// after the save has written all of it.
			Ui.WaitFor(() => File.Exists(Path.Combine(dir, "b.mevt")) && new FileInfo(Path.Combine(dir, "b.mevt")).Length > 0);
			Thread.Sleep(300);
			Assert.Equal(File.ReadAllText(Path.Combine(dir, "a.mevt")), File.ReadAllText(Path.Combine(dir, "b.mevt")));

			// a file that is no monitor file is reported, and live rows go on
			File.WriteAllText(Path.Combine(dir, "c.mevt"), "no monitor file");
			int shownBefore = Ui.MessagesShown().Length;
			click("toolStripButtonLoad", Path.Combine(dir, "c.mevt"));
			Ui.WaitFor(() => Ui.MessagesShown().Length > shownBefore);
			form.AddEvent(evt(EvtType.exchangeOut, "10 01 3F BF 16"));
			// Only the new row is in the grid, so the four rows shown before the failed load are
			// gone.
			Assert.Equal("10 01 3F BF 16", ((string)waitRows(1)[0][4]).Trim());
		}
	}
}
