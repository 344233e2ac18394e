/*
 * Shows connection monitor events in a grid. Other code hands each event to AddEvent, which
 * appends it to a locked list; the 200 ms timer takes the events added since ieHead, turns them
 * into rows and scrolls to the last visible row. Incoming chunks that follow one another from one
 * address are merged into one row by an accumulator (lastEvt, lastHex, lastTxt, lastData). The
 * accumulator is flushed when another event arrives or after 300 ms without events. A row's button
 * decodes its hex text as an SPBus or M4 packet, and the raw event list can be saved to and loaded
 * from an XML file.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Comms.Protocols.SPBus;

using Galsanor.Utils;
using Galsanor.Meters;
using Galsanor.WinUtils;

using System.IO;
using System.Xml;
using System.Xml.Serialization;


namespace Galsanor.Comms.Win
{
    public partial class MonitorForm : Form
    {
        /// <summary>
        /// It is static, so all instances share it, and each constructor clears and refills it for
        /// its own theme. The last form built therefore sets the colours used by every open form.
        /// </summary>
        static Dictionary<Connection.MonitorEventType, Color> eventColors = new Dictionary<Connection.MonitorEventType, Color>();

        /// <summary>
        /// One text line of row height, 16 pixels scaled by the screen DPI; setRowHeight sets rows
        /// to whole multiples of it.
        /// </summary>
        readonly int defaultRowHeight;
        /// <summary>
        /// Each DATA_WIDTH bytes of data add one line of height, up to this many lines.
        /// </summary>
        const int MAX_LINES_IN_ROW = 5;

        // для масштабирования
        double dpiScalingFactor = 0.0;

        /// <summary>
        /// Hex text of the merged incoming chunks, three characters per byte.
        /// </summary>
        StringBuilder lastHex = new StringBuilder();
        /// <summary>
        /// Printable text of the same bytes, one character per byte.
        /// </summary>
        StringBuilder lastTxt = new StringBuilder();
        /// <summary>
        /// Raw merged bytes; flushRxAcc copies them into the event of the finished row. All three
        /// buffers fill together and are emptied together.
        /// </summary>
        List<byte> lastData = new List<byte>();
        string title = string.Empty; // для отображения имени открытого файла
        bool darkMode;                      // тёмная тема оформления

        const string ALL_ITEMS = "[все]";

        /// <summary>
        /// Previous vertical scroll value, compared with the new one to detect scrolling up.
        /// </summary>
        int lastScroll = 0;

        /// <summary>
        /// Every event received, in arrival order, also the ones already shown. Every access takes
        /// a lock on this list, because AddEvent and the UI handlers both use it.
        /// </summary>
        List<Connection.MonitorEvent> incomingEvents = new List<Connection.MonitorEvent>();
        /// <summary>
        /// Also sets the hex line length: 32 bytes at three characters each give the 96 used with
        /// toLines.
        /// </summary>
        const int DATA_WIDTH = 32; // по сколько байт разбивать данные
        /// <summary>
        /// Clone of the event that the accumulator belongs to, or of the last event that was not
        /// incoming.
        /// </summary>
        Connection.MonitorEvent lastEvt = null; // последний событийный объект
        /// <summary>
        /// Index of the first event in incomingEvents that has no row yet; timer_Tick takes
        /// everything from here to the end.
        /// </summary>
        int ieHead = 0; // голова списка incomingEvents
        /// <summary>
        /// Time the last chunk entered the accumulator; DateTime.MinValue means nothing is waiting
        /// to be flushed.
        /// </summary>
        DateTime lastRxTime = DateTime.MinValue;

        const string MON_FILE_EXT = "mevt";
        static readonly string FILE_DLG_FILTER = $"файлы монитора связи (*.{MON_FILE_EXT})|*.{MON_FILE_EXT}";

        /// <summary>
        /// Reads and writes the whole event array under an "events" root element for save and load.
        /// </summary>
        XmlSerializer serializer = new XmlSerializer(typeof(Connection.MonitorEvent[]), new XmlRootAttribute() { ElementName = "events" });

        /// <summary>
        /// The direction of a packet: only responses look up the legacy M4 data length by function
        /// code.
        /// </summary>
        enum FlowDir
        {
            Request = 0,
            Response = 1,
        }

        /// <summary>
        /// InitializeComponent has to run first, because everything after it changes the controls
        /// it creates. The form's caption is kept in title so that loading a file can add the file
        /// name without stacking names.
        /// </summary>
        public MonitorForm(bool darkMode = false)
        {
            InitializeComponent();
            this.darkMode = darkMode;
            title = Text;


            // Rows are built by hand with CreateCells, so their values must follow the designer's
            // column order.
            dgv.AutoGenerateColumns = false;

            // CELL STYLE TO ALLOW WORD WRAPPING
            // http://stackoverflow.com/questions/8788979/datagridview-row-height-to-fill-the-cell-data
            colEvent.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            colInfo.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            colDataLength.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            // Row heights are set only by setRowHeight, and fixed column sizing keeps a change of
            // height from resizing columns.
            dgv.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            // https://stackoverflow.com/questions/45028922/why-datagridview-suddenly-changes-all-column-widths-when-changing-a-row-height
            foreach (var col in dgv.Columns)
                ((DataGridViewColumn)col).AutoSizeMode = DataGridViewAutoSizeColumnMode.None;

            dgv.Columns[colT.Index].DefaultCellStyle.Format = "HH:mm:ss.fff";
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToDeleteRows = false;

            // The DPI factor scales sizes that were set for 96 DPI. At 144 DPI the factor is 1.5,
            // so rows are 24 pixels and the 150-pixel time column becomes 225.
            Graphics grD = CreateGraphics();

            dpiScalingFactor = grD.DpiX / 96.0;
            grD.Dispose();

            defaultRowHeight = (int)(16 * dpiScalingFactor);
            dgv.RowTemplate.Height = defaultRowHeight;

            // Each column width is multiplied once, here, so the constructor must not run this
            // twice on the same grid.
            foreach (DataGridViewColumn col in dgv.Columns)
                col.Width = (int)(col.Width * dpiScalingFactor);

            toolStrip1.ImageScalingSize = new Size((int)(16 * dpiScalingFactor), (int)(16 * dpiScalingFactor));
            toolStrip1.Height = (int)(25 * dpiScalingFactor);

                        
            // Dark theme: c1 for cells, headers, tool strip and filter box, and c2 for alternating
            // rows.
            var c1 = Color.FromArgb(40, 40, 40);
            var c2 = Color.FromArgb(50, 50, 50);
            if (darkMode)
            {
                dgv.BackgroundColor = Color.FromArgb(20, 20, 20);
                dgv.ForeColor = Color.White;
                dgv.DefaultCellStyle.BackColor = c1;
                dgv.DefaultCellStyle.ForeColor = Color.White;
                dgv.AlternatingRowsDefaultCellStyle.BackColor = c2;
                dgv.AlternatingRowsDefaultCellStyle.ForeColor = Color.White;
                dgv.EnableHeadersVisualStyles = false;
                dgv.ColumnHeadersDefaultCellStyle.BackColor = c1;
                dgv.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;

                toolStrip1.BackColor = c1;
                filterComboBox.BackColor = c1;
                filterComboBox.ForeColor = Color.White;
            }

            // Clearing first is needed because Add throws on a key that already exists, which
            // would happen on a second form.
            eventColors.Clear();
            if (darkMode)
            {
                eventColors.Add(Connection.MonitorEventType.exchangeIn, Color.LightSkyBlue);
                eventColors.Add(Connection.MonitorEventType.exchangeOut, Color.Salmon);
                eventColors.Add(Connection.MonitorEventType.timeslot, Color.Violet);
                eventColors.Add(Connection.MonitorEventType.error, Color.Red);
                eventColors.Add(Connection.MonitorEventType.status, Color.Lime);

                colBtn.ButtonFaceColor = c1;
                colBtn.ButtonTextColor = Color.White;
            }
            else
            {
                eventColors.Add(Connection.MonitorEventType.exchangeIn, Color.Blue);
                eventColors.Add(Connection.MonitorEventType.exchangeOut, Color.DarkRed);
                eventColors.Add(Connection.MonitorEventType.error, Color.Red);
                eventColors.Add(Connection.MonitorEventType.timeslot, Color.Violet);
                eventColors.Add(Connection.MonitorEventType.status, Color.Green);
            }
        }

        /// <summary>
        /// The time column shows the full timestamp. The event and text columns show the event type
        /// description above the cell text. The button column says whether the row can be decoded.
        /// </summary>
        void dgv_CellToolTipTextNeeded(object sender, DataGridViewCellToolTipTextNeededEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex > dgv.Rows.Count)
                return;
            var row = dgv.Rows[e.RowIndex];
            var evt = row.Cells[colEvtObj.Index].Value as Connection.MonitorEvent;

            if (e.ColumnIndex == colT.Index)
            {
                if (evt != null)
                    e.ToolTipText = evt.timestamp.ToString();
            }
            else if (e.ColumnIndex == colEvent.Index || e.ColumnIndex == colInfo.Index)
            {
                string evtHd = "";
                if (evt != null)
                    evtHd = evt.evtType.GetDescription() + Environment.NewLine;
                // For example, a 2000-character cell gives a tooltip of the first 1000 characters,
                // followed by a note that not all data is shown.
                string desc = evtHd + Convert.ToString(dgv.Rows[e.RowIndex].Cells[e.ColumnIndex].Value);

                // truncate long text

                if (desc.Length > 1000)
                {
                    desc = desc.Substring(0, 1000);
                    desc += "\r\n\r\n [показаны не все данные!]";
                }

                e.ToolTipText = desc;
            }

            // Only exchange rows have decodable packets, so other rows get "-" in place of the
            // button hint.
            if (e.ColumnIndex == colBtn.Index)
            {
                if (evt.evtType == Connection.MonitorEventType.exchangeOut
                    || evt.evtType == Connection.MonitorEventType.exchangeIn)
                    e.ToolTipText = colBtn.ToolTipText;
                else
                    e.ToolTipText = "-";
            }
        }

        /// <summary>
        /// Activate gives the form focus and BringToFront raises it above the other windows.
        /// </summary>
        internal void ToFront()
        {
            Activate();
            BringToFront();
        }

        /// <summary>
        /// The list is rebuilt each time it opens, so it always shows the current connections: the
        /// all-items entry first, then each distinct address once.
        /// </summary>
        private void comboBox1_DropDown(object sender, EventArgs e)
        {
            var addrs = CommMonitor.GetConnections();

            var s = new HashSet<string>();
            for (int i = 0; i < addrs.Length; i++)
                if (!s.Contains(addrs[i].address))
                    s.Add(addrs[i].address);

            filterComboBox.Items.Clear();
            filterComboBox.Items.Add(ALL_ITEMS);
            filterComboBox.Items.AddRange(s.ToArray());
        }

        /// <summary>
        /// Changing the filter goes over every existing row; new rows get the filter in
        /// appendRowToList.
        /// </summary>
        private void comboBox1_SelectedIndexChanged(object sender, EventArgs e)
        {
            foreach (DataGridViewRow r in dgv.Rows)
                filterRow(r);
        }

        /// <summary>
        /// Shows the row only when the filter is empty or "[все]", or names the row's address.
        /// </summary>
        void filterRow(DataGridViewRow r)
        {
            // The match is exact. The filter "5" shows rows whose address cell is "5" and hides
            // those with "15".
            string filterText = filterComboBox.Text;
            r.Visible = string.IsNullOrWhiteSpace(filterText) || filterText == ALL_ITEMS || filterText == r.Cells[colAddr.Index].Value as string;
        }

        /// <summary>
        /// Scrolling up turns off auto scroll so that new rows do not pull the view away. Scrolling
        /// down never turns it back on; only the button does.
        /// </summary>
        private void dgv_Scroll(object sender, ScrollEventArgs e)
        {
            if (e.NewValue < lastScroll)
                scrollToolStripButton.Checked = false;
            lastScroll = e.NewValue;
        }

        /// <summary>
        /// dT is measured only against the row before it in the same list, so the first row of each
        /// batch has an empty dT. For example, rows at 10:00:00.100 and 10:00:00.350 give "+0.250".
        /// The cell values follow the column order, with null for the button cell, which gets its
        /// text from the column.
        /// </summary>
        void appendRowToList(List<DataGridViewRow> rl, Connection.MonitorEvent evt, string evtText, string info)
        {
            string dtText = "";

            if (rl.Count > 0)
            {
                var lastT = (rl[rl.Count - 1].Cells[colEvtObj.Index].Value as Connection.MonitorEvent)?.timestamp;

                if (lastT != null)
                    dtText = "+" + (evt.timestamp - (DateTime)lastT).TotalSeconds.ToString("F3");
            }

            var r = new DataGridViewRow();
            r.CreateCells(dgv, evt, evt.timestamp, dtText, evt.address, evtText,
                Convert.ToString(evt.data?.Length), null, info);

            setRowHeight(r);
            filterRow(r);

            rl.Add(r);
        }

        /// <summary>
        /// Rows with no data hide the button and keep the template height. Otherwise the height is
        /// one line per 32 bytes, capped at five lines. At 96 DPI, 70 bytes give (70+31)/32 = 3
        /// lines = 48 pixels, and 200 bytes give 7 lines, capped at 80 pixels.
        /// </summary>
        void setRowHeight(DataGridViewRow r)
        {
            var evt = r.Cells[colEvtObj.Index].Value as Connection.MonitorEvent;
            var btnCell = r.Cells[colBtn.Index] as DataGridViewButtonCellEx;

            if (evt == null || evt.data == null || evt.data.Length == 0)
            {
                btnCell.VisibleEx = false;
                return;
            }
            else
                btnCell.VisibleEx = true;

            int linesCount = (evt.data.Length + DATA_WIDTH - 1) / DATA_WIDTH;

            int rowHeight = Math.Min(MAX_LINES_IN_ROW * defaultRowHeight, linesCount * defaultRowHeight);

            if (r.Height != rowHeight)
                r.Height = rowHeight;
        }

        /// <summary>
        /// BitConverter gives "0A-1F", and replacing the dashes gives "0A 1F".
        /// </summary>
        string byteArrayToHex(byte[] b, int start, int len)
        {
            return BitConverter.ToString(b, start, len).Replace('-', ' ');
        }

        /// <summary>
        /// Cuts s into pieces of lineLength characters, each followed by a newline. The last piece
        /// may be shorter: "ABCDE" with 2 gives "AB", "CD" and "E" on three lines. An empty s gives
        /// an empty string.
        /// </summary>
        string toLines(string s, int lineLength)
        {
            var sb = new StringBuilder(s.Length + 128);
            for (int i = 0; i < s.Length; i += lineLength)
                sb.AppendLine(s.Substring(i, Math.Min(s.Length - i, lineLength)));
            return sb.ToString();
        }

        /// <summary>
        /// Bytes below the space character become '.', so control bytes do not break the cell text.
        /// The rest is decoded with code page 866.
        /// </summary>
        string byteArrayToText(byte[] b, int start, int len)
        {
            var arr = new byte[len];
            for (int i = 0; i < len; i++)
                arr[i] = (b[i] >= ' ') ? b[i] : (byte)'.';
            return System.Text.Encoding.GetEncoding(866).GetString(arr);
        }

        /// <summary>
        /// Makes one row from the accumulated incoming chunks and gives the cloned event the merged
        /// bytes, so the decoder and the length column see the whole reply. lastRxTime is always
        /// reset, so timer_Tick does not flush a second time. Because lastData is left empty, the
        /// next incoming chunk starts a new accumulator.
        /// </summary>
        void flushRxAcc(List<DataGridViewRow> ldr)
        {
            if (lastEvt != null && lastHex.Length > 0)
            {
                var lastHexLines = toLines(lastHex.ToString(), 96);
                var lastTxtLines = toLines(lastTxt.ToString(), DATA_WIDTH);

                lastEvt.data = lastData.ToArray();

                appendRowToList(ldr, lastEvt, lastHexLines, lastTxtLines);

                lastHex.Clear();
                lastTxt.Clear();
                lastData.Clear();
            }
            lastRxTime = DateTime.MinValue;
        }

        /// <summary>
        /// Resetting ieHead to 0 matches the emptied list, so later events are again taken from its
        /// start.
        /// </summary>
        void clearAll()
        {
            lock (incomingEvents)
            {
                incomingEvents.Clear();
                ieHead = 0;
                lastRxTime = DateTime.MinValue;
                dgv.Rows.Clear();
            }
        }

        /// <summary>
        /// Only stores the event; rows are built later on the UI thread by timer_Tick.
        /// </summary>
        internal void AddEvent(Connection.MonitorEvent evt)
        {
            lock (incomingEvents)
                incomingEvents.Add(evt);
        }

        /// <summary>
        /// Colours only the event and text columns, by event type. A type that is missing from
        /// eventColors keeps the default cell colour.
        /// </summary>
        private void dgv_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (e.RowIndex > dgv.Rows.Count - 1)
                return;

            var r = dgv.Rows[e.RowIndex];

            if (r != null)
            {
                if (e.ColumnIndex == colEvent.Index || e.ColumnIndex == colInfo.Index)
                {
                    var evt = r.Cells[colEvtObj.Index].Value as Connection.MonitorEvent;

                    if (evt != null)
                    {
                        Color color = Color.Black;

                        if (eventColors.TryGetValue(evt.evtType, out color))
                            e.CellStyle.ForeColor = color;
                    }
                }
            }
        }

        /// <summary>
        /// The accumulator state lives in fields, not in this method, so chunks split over several
        /// timer ticks still merge into one row unless the 300 ms flush comes first. For example,
        /// incoming 3 bytes and 5 bytes from address A, then an outgoing packet, give one 8-byte
        /// incoming row and one outgoing row. Exchange events are expected to carry data.
        /// </summary>
        DataGridViewRow[] getDgvRows(Connection.MonitorEvent[] events)
        {
            var ldr = new List<DataGridViewRow>(events.Length);
            foreach (var evt in events)
            {
                if (evt.evtType == Connection.MonitorEventType.exchangeIn)
                {
                    // A new accumulator, with a clone of its own, starts on a change of type or
                    // address and after each flush, so no two rows share one event object.
                    if (lastEvt == null || lastData.Count == 0 || lastEvt.evtType != evt.evtType || lastEvt.address != evt.address)
                    {
                        flushRxAcc(ldr);
                        lastEvt = evt.Clone();
                    }

                    // Each chunk's hex gets a trailing space, so every byte takes exactly three
                    // characters. Lines of 96 characters then hold exactly 32 bytes, matching the
                    // text lines.
                    lastData.AddRange(evt.data);

                    lastHex.Append(byteArrayToHex(evt.data, 0, evt.data.Length));
                    lastHex.Append(" ");
                    lastTxt.Append(byteArrayToText(evt.data, 0, evt.data.Length));
                    
                    lastRxTime = DateTime.Now;
                }
                else
                {
                    // Any other event ends the merge, so the incoming row comes before the event
                    // that followed it.
                    flushRxAcc(ldr);

                    string evtText = evt.info;
                    string txtLines = null;

                    if (evt.evtType == Connection.MonitorEventType.exchangeOut)
                    {
                        // Outgoing packets are shown as hex and text directly. The other events
                        // show their info text with no text column.
                        evtText = toLines(byteArrayToHex(evt.data, 0, evt.data.Length), 96);
                        txtLines = toLines(byteArrayToText(evt.data, 0, evt.data.Length), DATA_WIDTH);
                    }
                    appendRowToList(ldr, evt, evtText, txtLines);
                    // After a flush lastData is empty, so the next incoming chunk starts a new
                    // clone whatever this event was.
                    lastEvt = evt.Clone();
                }
            }
            return ldr.ToArray();
        }

        /// <summary>
        /// Runs on the UI thread. It copies the new events under the lock and builds the rows
        /// outside it, so AddEvent is blocked only for the copy.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            Connection.MonitorEvent[] events;
            lock (incomingEvents)
            {
                // Moving ieHead to the end makes sure each event becomes a row only once.
                events = incomingEvents.GetRange(ieHead, incomingEvents.Count - ieHead).ToArray();
                ieHead = incomingEvents.Count;
            }

            if (events.Length == 0)
            {
                // With no new events, waiting chunks are flushed after 300 ms without data. A
                // chunk at time t is not flushed at the t+200 tick but is at the t+400 tick. The
                // time is taken when the chunk is processed, not from the event's timestamp.
                if (lastRxTime != DateTime.MinValue)
                {
                    if ((DateTime.Now - lastRxTime).TotalMilliseconds > 300)
                    {
                        var ldr = new List<DataGridViewRow>(1);
                        flushRxAcc(ldr);
                        if (ldr.Count > 0)
                            dgv.Rows.Add(ldr[0]);
                    }
                }
                return;
            }

            var rows = getDgvRows(events);
            if (rows.Length > 0)
                dgv.Rows.AddRange(rows);

            // the last row may be hidden by the filter, and a hidden row cannot be scrolled to
            int lastShown = dgv.Rows.GetLastRow(DataGridViewElementStates.Visible);
            if (scrollToolStripButton.Checked && lastShown >= 0)
                dgv.FirstDisplayedScrollingRowIndex = lastShown;
        }

        /// <summary>
        /// For an exchange row, the button builds one text of three parts: the decoded packet, the
        /// hex cell and the text cell. NotepadHelper then shows it.
        /// </summary>
        private void dgv_CellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0)
                return;

            var row = dgv.Rows[e.RowIndex];
            var evt = row.Cells[colEvtObj.Index].Value as Connection.MonitorEvent;
            if (evt == null)
                return;

            if (e.ColumnIndex == colBtn.Index)
            {
                if (evt.evtType == Connection.MonitorEventType.exchangeOut ||
                    evt.evtType == Connection.MonitorEventType.exchangeIn)
                {
                    string header = 
                        "================================ Decode ===============================\r\n";

                    string title, desc, hex, txt;
                    interpretPacket(row, out title, out desc);

                    string buffer = header + title + "\r\n\r\n" + desc;

                    // The hex comes from the cell text and not from evt.data; interpretPacket also
                    // parses the bytes back from this cell.
                    hex = dgv.Rows[e.RowIndex].Cells[colEvent.Index].Value as string;
                    buffer += "\r\n" +
                        "================================= Hex =================================\r\n" + hex + "\r\n";

                    txt = dgv.Rows[e.RowIndex].Cells[colInfo.Index].Value as string;
                    buffer += "\r\n" +
                        "================================= Text ================================\r\n" + txt + "\r\n\r\n";

                    NotepadHelper.ShowMessage(buffer, Application.ProductName);
                }
            }
        }

        private void clearToolStripButton_Click(object sender, EventArgs e)
        {
            lock (incomingEvents)
                clearAll();
        }

        /// <summary>
        /// Packets shorter than 6 bytes are not identified. SPBus is chosen when FindMarker finds
        /// the 0x10,0x01 pair, the 0x10,0x1F pair 2 or 4 bytes after it, and the 0x10,0x02 and
        /// 0x10,0x03 pairs after it in that order.
        /// </summary>
        BusProtocolType? detectProtocol(byte[] rawPkt)
        {
            if (rawPkt.Length < 6)
                return null;

            int idx = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x01);
            if (idx >= 0)
            {
                int dleIdx = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x1F);
                int stxIdx = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x02);
                int etxIdx = SPBusPacket.FindMarker(rawPkt, 0, rawPkt.Length, 0x10, 0x03);

                if (idx >= 0 && dleIdx > 0 && (dleIdx - idx == 2 || dleIdx - idx == 4) && stxIdx > 0 && etxIdx > 0 && 
                    idx < stxIdx && stxIdx < etxIdx)
                    return BusProtocolType.SPBus;
            }

            // Extended M4: the third byte is the VendorSpecific opcode and a little-endian length
            // sits in bytes 5 and 6. The packet must be 7 header bytes, lg bytes and 2 check bytes
            // long, so lg 4 needs 13 bytes.
            if (rawPkt[0] == 0x10 && rawPkt[2] == (byte)M4Opcode.VendorSpecific && rawPkt.Length > 6)
            {
                int lg = rawPkt[7 - 1] << 8 | rawPkt[7 - 2];
                if (7 + lg + 2 == rawPkt.Length)
                    return BusProtocolType.Galsanor4;
            }

            // A weaker test for other M4 packets: the first byte is 0x10 and some byte is 0x16.
            // Anything else returns null, and the caller shows no decode.
            if (rawPkt[0] == 0x10 && rawPkt.Contains((byte)0x16))
                return BusProtocolType.Galsanor4;

            return null;
        }

        /// <summary>
        /// buf may hold several packets one after another. Each pass decodes the packet starting at
        /// j, moves i to its check value, and the loop's i += 2 moves on to where the next packet
        /// should start. The report collects a block per packet.
        /// </summary>
        void describeM4Packet(FlowDir fDir, byte[] buf, out string title, out string desc)
        {
            var sb = new StringBuilder();
            var pkt = new M4Packet();
            title = "--- протокол M4 ---";

            for (int i = 0; i < buf.Length; i += 2)
            {
                int j = i;

                pkt.NT = buf[j + 1];
                pkt.FunctionCode = (M4Opcode)buf[j + 2];

                if (pkt.FunctionCode == M4Opcode.VendorSpecific)
                {
                    sb.AppendLine("=== пакет M4 ext (0x90) ===");
                    pkt.Extended = true;
                    pkt.ID = buf[j + 3];
                    pkt.Attributes = buf[j + 4];

                    // lg counts the function code plus the data, so the data is lg-1 bytes
                    // starting at j+8. lg 5 gives 4 data bytes, and the report shows payloadLen 5.
                    int lg = buf[j + 6] << 8 | buf[j + 5];
                    pkt.FunctionCode = (M4Opcode)buf[j + 7];
                    pkt.Data = new byte[lg - 1];

                    Array.Copy(buf, j + 8, pkt.Data, 0, lg - 1);
                    i += 8;
                }
                else
                {
                    sb.AppendLine("=== пакет M4 legacy ===");
                    // the packet before may have been an extended one
                    pkt.Extended = false;

                    // Only responses look up a fixed data length by function code. Requests and
                    // unknown codes take everything except 5 bytes as data, so a 12-byte request
                    // gives 7 data bytes. Over 64 bytes stops the decode.
                    int? dLen = null;
                    if (fDir == FlowDir.Response)
                        dLen = M4Protocol.GetLegacyResponseDataLen(pkt.FunctionCode);
                    if (dLen == null)
                    {
                        dLen = buf.Length - 5;
                        if (dLen > 64)
                        {
                            title = "decode failure";
                            desc = "unrecognized L4 data (too long)";
                            return;
                        }
                    }
                    pkt.Data = new byte[(int)dLen];

                    Array.Copy(buf, j + 3, pkt.Data, 0, (int)dLen);
                    i += 3;
                }
                i += pkt.Data.Length;



                sb.AppendFormat("NT=0x{0:X2}\r\n", pkt.NT);

                if (pkt.Extended)
                {
                    sb.AppendFormat("pktID=0x{0:X2}, attr=0x{1:X2}, payloadLen={2}\r\n", 
                        pkt.ID, pkt.Attributes, pkt.Data.Length + 1);
                }

                sb.AppendFormat("Функция: 0x{0:X2} - {1}\r\n", (byte)pkt.FunctionCode, pkt.FunctionCode.ToString());
                sb.AppendFormat("Данные: {0} байт(а)\r\n", pkt.Data.Length);
                
                sb.AppendLine();
                if (pkt.Extended)
                {
                    // GALSANOR4NB GET / SET TABLE OPCODE ANALYTICS
                    if (pkt.FunctionCode == M4Opcode.GetTable || pkt.FunctionCode == M4Opcode.SetTable)
                    {
                        // ParseTag returns the full length of each tag, so k steps from tag to tag
                        // until the data ends. For a FLAGS tag the two bytes counted outside the
                        // value become bits, so a tag length of 4 is shown as FLAGS_16.
                        for (int k = 0; k < pkt.Data.Length;)
                        {
                            object tagVal;
                            byte tag = pkt.Data[k];
                            int tagLength = Galsanor4M.ParseTag(pkt.Data, k, out tagVal);

                            string tagName = "";
                            string tagValName = "";

                            if (tagVal == null)
                                tagName = "<null>";
                            else
                            {
                                switch (tag)
                                {
                                    case Galsanor4M.TAG_OCTETS: tagName = "OCTET STRING"; break;
                                    case Galsanor4M.TAG_PNUM: tagName = "PNUM"; break;
                                    case Galsanor4M.TAG_FLAGS: tagName = "FLAGS_" + ((tagLength - 2) * 8); break;
                                    case Galsanor4M.TAG_ACK: tagName = "ACK"; break;
                                    case Galsanor4M.TAG_ERR: tagName = "ERR"; break;
                                    default: tagName = tagVal.GetType().Name; break;
                                }

                                if (tag == Galsanor4M.TAG_FLAGS)
                                    tagValName = Conversions.ArrayToString((byte[])tagVal, ",");
                                else if (tagVal is byte[])
                                {
                                    int len = ((byte[])tagVal).Length;
                                    // Byte values of 256 bytes or more are shown only by their
                                    // length, to keep the report readable.
                                    if (len < 256)
                                        tagValName = BitConverter.ToString(tagVal as byte[]).Replace('-', ' ');
                                    else
                                        tagValName = "[" + len + " bytes of data]";
                                }
                                else
                                    tagValName = tagVal.ToString();
                            }

                            string tagStr = string.Format("тэг 0x{0:X2}({1}): '{2}'",
                                tag, tagName, tagValName);

                            sb.AppendLine(tagStr);

                            k += tagLength;
                        }
                    }
                    // The check value is read high byte first from the two bytes after the data.
                    // The CRC covers the 7 header bytes after the first byte plus the data: for 4
                    // data bytes, 11 bytes from j+1.
                    ushort crc16Check = (ushort)(buf[i] << 8 | buf[i + 1]);
                    ushort crc16 = 0;

                    Protocol.CRC16(ref crc16, buf, j + 1, 7 + pkt.Data.Length);

                    string crcValid = (crc16Check == crc16) ? "OK" : string.Format("FAIL (ожидаемое 0x{0:X4})", crc16);
                    sb.AppendLine();
                    sb.AppendFormat("CRC16: 0x{0:X4} {1}\r\n", crc16Check, crcValid);
                }
                else
                {
                    sb.AppendLine(BitConverter.ToString(pkt.Data).Replace('-', ' '));

                    // The legacy one-byte checksum covers the NT byte, the function byte and the
                    // data, starting after the first byte.
                    byte csCheck = buf[i];
                    byte cs = Galsanor4.Checksum8(buf, j + 1, 2 + pkt.Data.Length);

                    string csValid = (csCheck == cs) ? "OK" : string.Format("FAIL (ожидаемое 0x{0:X2})", cs);
                    sb.AppendLine();
                    sb.AppendFormat("CS8: 0x{0:X2} {1}\r\n", csCheck, csValid);
                }

                sb.AppendLine("-------------------------------");
            }
            desc = sb.ToString();
        }

        /// <summary>
        /// Lists the addresses, the data head, the function and each record's fields as a quoted,
        /// comma-separated line. It then checks the CRC stored in the last two bytes, high byte
        /// first, against one computed over bytes 2 up to the last four. A 20-byte packet gives 16
        /// bytes from index 2, and the CRC sits at 18 and 19.
        /// </summary>
        void describeSPBusPacket(byte[] bytes, out string title, out string desc)
        {
            title = "--- магистральный протокол СПСеть ---";
            SPBusPacket pkt = SPBusPacket.Parse(bytes, 0, 0);

            var sb = new StringBuilder();

            if (pkt.DAD != null && pkt.SAD != null)
                sb.AppendFormat("src 0x{0:X2} -> dst 0x{1:X2}\r\n", pkt.SAD, pkt.DAD);

            if (!string.IsNullOrEmpty(pkt.DataHead))
                sb.AppendFormat("DataHead: '{0}'\r\n", pkt.DataHead);

            sb.AppendFormat("Функция: 0x{0:X2} - {1}\r\n", (byte)pkt.Func, pkt.Func.ToString());
            sb.AppendLine("---------");

            for (int i = 0; i < pkt.Records.Count; i++)
            {
                var dataSb = new StringBuilder();
                for (int j = 0; j < pkt.Records[i].FieldCount; j++)
                    dataSb.AppendFormat("'{0}', ", pkt.Records[i].Fields[j]);

                // Removes the ", " left after the last field; records without fields give an empty
                // line.
                if (dataSb.Length > 0)
                    dataSb.Remove(dataSb.Length - 2, 2);

                sb.AppendFormat("{0}\r\n", dataSb);
            }

            ushort crcCalc = 0;
            Protocol.CRC16(ref crcCalc, bytes, 2, bytes.Length - 4);
            
            ushort crc = (ushort)(bytes[bytes.Length - 2] << 8 | bytes[bytes.Length - 1]);
            sb.AppendLine("---------");
            sb.AppendFormat("CRC16 0x{0:X4} {1}\r\n", crc, crcCalc == crc ? "OK" : "FAIL");

            desc = sb.ToString();
        }

        /// <summary>
        /// Turns the hex cell text back into bytes by removing line breaks and spaces and reading
        /// character pairs: "0A 1F\r\n2B" gives 0A 1F 2B. This parsing runs before the try, so only
        /// the detection and decode errors become an error title and message. An unknown protocol
        /// leaves both strings empty.
        /// </summary>
        void interpretPacket(DataGridViewRow row, out string title, out string description)
        {
            var evt = row.Cells[colEvtObj.Index].Value as Connection.MonitorEvent;

            var rawPktText = Convert.ToString(row.Cells[colEvent.Index].Value).Replace(Environment.NewLine, "").Replace(" ", "");
            int rawLen = rawPktText.Length / 2;
            var rawPkt = new byte[rawLen];

            for (int i = 0; i < rawLen; i++)
                rawPkt[i] = Convert.ToByte(rawPktText.Substring(i * 2, 2), 16);

            description = "";
            title = "";
            try
            {
                var protocol = detectProtocol(rawPkt);
                if (protocol != null && protocol == BusProtocolType.SPBus)
                    describeSPBusPacket(rawPkt, out title, out description);
                else if (protocol != null && protocol == BusProtocolType.Galsanor4)
                {
                    FlowDir fDir;
                    if (evt.evtType == Connection.MonitorEventType.exchangeIn)
                        fDir = FlowDir.Response;
                    else if (evt.evtType == Connection.MonitorEventType.exchangeOut)
                        fDir = FlowDir.Request;
                    else
                        throw new Exception("wrong event type");

                    describeM4Packet(fDir, rawPkt, out title, out description);
                }                    
            }
            catch (Exception ex)
            {
                title = "Ошибка";
                description = ex.GetType().Name + "\r\n" + ex.Message;
            }
        }

        /// <summary>
        /// Saves the raw events and not the merged rows, including events not yet shown, so loading
        /// runs the same merging again. The default file name is built from the current time.
        /// </summary>
        private void toolStripButtonSave_Click(object sender, EventArgs e)
        {
            using (var sfd = new SaveFileDialog()
            {
                Filter = FILE_DLG_FILTER,
                DefaultExt = MON_FILE_EXT,
                FileName = DateTime.Now.ToString("dd-MMM-yyyy_HH-mm") + ".mevt",
                AutoUpgradeEnabled = false
            })
            {
                if (sfd.ShowDialog(this) == DialogResult.OK)
                {
                    var f = new System.IO.FileStream(sfd.FileName, System.IO.FileMode.Create);
                    lock (incomingEvents)
                        serializer.Serialize(f, incomingEvents.ToArray());
                    f.Close();
                }
            }
        }

        /// <summary>
        /// Replaces the grid with the loaded events and adds the file name to the caption. A
        /// failure shows the message using the original caption as its title.
        /// </summary>
        private void toolStripButtonLoad_Click(object sender, EventArgs e)
        {
            using (var ofd = new OpenFileDialog()
            {
                Filter = FILE_DLG_FILTER,
                DefaultExt = MON_FILE_EXT,
                AutoUpgradeEnabled = false
            })
            {
                if (ofd.ShowDialog(this) == DialogResult.OK)
                {
                    using (new WaitCursor())
                    using (var f = new System.IO.FileStream(ofd.FileName, System.IO.FileMode.Open))
                    {
                        try
                        {
                            lock (incomingEvents)
                            {
                                // The timer stays stopped while the list and grid are rebuilt, and
                                // it is started again on success and on failure.
                                timer.Enabled = false;
                                clearAll();

                                // DTD processing is turned off and no resolver is set, so the file
                                // cannot make the reader fetch other resources.
                                var xmlSettings = new XmlReaderSettings() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
                                var events = (Connection.MonitorEvent[])serializer.Deserialize(XmlReader.Create(f, xmlSettings));

                                incomingEvents.AddRange(events);
                                // ieHead moves past the loaded events because their rows are built
                                // here; the timer takes only events that arrive later.
                                ieHead = incomingEvents.Count;
                                var rows = getDgvRows(events);
                                dgv.Rows.AddRange(rows);

                                timer.Enabled = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // A file that is no monitor file is only reported, and live rows go on.
                            timer.Enabled = true;
                            MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                            return;
                        }
                        f.Close();
                        Text = title + " - " + ofd.FileName;
                    }
                }
            }
        }
    }
}
