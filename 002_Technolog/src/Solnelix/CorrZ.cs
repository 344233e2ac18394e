/*
 * Measures each attached meter's K tag over and over, and writes the averaged result into the
 * meter's Z tag as a zero correction. InternalExecute opens the connection and builds one
 * MeterData for each discovered device. It then binds the list to the frame and polls K every 300
 * ms, updating the mean, range and spread until runEnabled is cleared. The frame calls
 * onStartAveraging to restart the statistics and onZCorrClick to write the new Z values; the
 * latter clears runEnabled and so ends the polling loop. The polling thread and these callbacks
 * share corrDataList, and every access to it locks on the list itself.
 */
using System;
using System.Linq;
using Technolog.M4T;
using System.Collections.Generic;
using System.Globalization;
using Galsanor.Comms.Protocols.M4;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
    public class CorrZ : Test
    {
        /// <summary>
        /// Per-meter state shown in the table: the identity read at discovery, the latest K sample,
        /// and running sums from which the mean and standard deviation are computed on demand.
        /// </summary>
        public class MeterData
        {
            public int SN { get; set; }
            public byte NT { get; set; }
            public int DN { get; set; }
            public float K { get; set; }
            public double accSq, accK;
            /// <summary>
            /// Mean of the samples since the last reset; with nIterations at zero this is 0/0 and
            /// yields NaN.
            /// </summary>
            public double Kavg { get { return accK / nIterations; } }
            public float Kmin { get; set; }
            public float Kmax { get; set; }
            public int nIterations;
            /// <summary>
            /// Sample standard deviation: the Welford sum of squared deviations divided by n - 1.
            /// For the samples 1 and 3, accSq is 2 and sK is the square root of 2, about 1.414.
            /// </summary>
            public double sK { get { return Math.Sqrt(accSq / (nIterations - 1)); } }
            public string commError { get; set; }

            public MeterData() { Reset(); }
            public void Reset()
            {
                accSq = 0.0;
                accK = 0.0;
                nIterations = 0;
            }
        }

        VSLabel stDiscovery;
        
        CorrZFrame cFrame;
        VSUserControl stCorrTable;

        internal NORTATRA410TestSet ts;
        List<MeterData> corrDataList;
        DateTime startTime;

        bool runEnabled;

        /// <summary>
        /// Clears the sums and the count so the next polled sample is treated as the first, which
        /// also reseeds Kmin and Kmax, and restarts the elapsed-time clock.
        /// </summary>
        void onStartAveraging()
        {
            lock (corrDataList)
            {
                foreach (var m in corrDataList) m.Reset();
            }
            startTime = DateTime.Now;
        }

        /// <summary>
        /// For each meter, adds the averaged K to the Z currently stored in the device and writes
        /// the sum back. All writes are logged under one posted event, whose figures are the
        /// elapsed seconds and the first meter's sample count. A failed write is reported in a
        /// message box and the loop moves on to the next meter. Clearing runEnabled afterwards lets
        /// InternalExecute leave its polling loop the next time it checks the flag.
        /// </summary>
        protected void onZCorrClick()
        {
            lock (corrDataList)
            {
                var elapsed = DateTime.Now - startTime;
                var eventId = ts.postEvent(GetType().Name, SysTag.Z, null, (int)elapsed.TotalSeconds, corrDataList[0].nIterations);
                foreach (var m in corrDataList)
                {
                    //читаем текущие значения Z, K и Q, добавляем к K прибора измеренную "ошибку нуля"
                    var curValues = ts.readTags(m.NT, SysTag.Z, SysTag.K, SysTag.Q);
                    var lastZ = Convert.ToSingle(curValues[0], NumberFormatInfo.InvariantInfo);
                    // Example: a Kavg of 0.0123 with a stored Z of 0.5 gives a new Z of 0.5123.
                    var newZ = m.Kavg + lastZ;
                    var curK = Convert.ToDouble(curValues[1], NumberFormatInfo.InvariantInfo);
                    var Q = (float)curValues[2];

                    // Cuts the invariant text to at most 7 characters, e.g. "0.51234567" becomes
                    // "0.51234"; a shorter one, e.g. "0.5", is written whole.
                    var writeVal = newZ.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    writeVal = writeVal.Substring(0, Math.Min(7, writeVal.Length));
                    try
                    {
                        
                        ts.writeProtectedTag(m.SN.ToString(), m.NT, SysTag.Z, writeVal);
                        // Posted only after the write returns, so a failed write leaves no tag
                        // record under the event.
                        ts.postWriteTag(eventId, m.SN, null, curK, null, m.sK, Q, null, lastZ, newZ);
                    }
                    catch (Exception ex)
                    {
                        MessageBoxInvoke(string.Format("ошибка записи Z={0} в прибор S/N={1}\r\n{2}", writeVal, m.SN, ex.Message),
                                  MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }
            }
            runEnabled = false;
            Test.MessageBoxInvoke("Корректировка нуля выполнена", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public CorrZ(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args)
        {
            stDiscovery = new VSLabel(this, 0, "Поиск приборов", "");

            cFrame = new CorrZFrame(this, onStartAveraging, onZCorrClick);
            cFrame.Enabled = false;
            stCorrTable = new VSUserControl(this, 1, "", cFrame, UserControlHeightMode.MatchVisible);
        }

        /// <summary>
        /// Opens the set's connection and sets a read timeout of 1000 on it; it is also called to
        /// reconnect after repeated read failures.
        /// </summary>
        void doConnect()
        {
            ts.OpenConnection(null);
            ts.conn.ReadTimeout = 1000;
        }

        /// <summary>
        /// Only records which meter to diagnose; the polling loop runs the diagnostics on its next
        /// pass, inside the list lock.
        /// </summary>
        internal void requestDiags(int sn, byte nt)
        {
            ntToDiag = nt;
            snToDiag = sn;
        }
        byte? ntToDiag;
        int snToDiag;

        protected override void InternalExecute()
        {
            cFrame.Enabled = true;
            try
            {
                int ioerrcnt = 0;
                corrDataList = new List<MeterData>();
                ts = (NORTATRA410TestSet)OwnerSet;
                doConnect();
                stDiscovery.Activate("...");
                // When no devices are found, the test fails with the same text shown on the label.
                var ids = ts.GetAttachedDevices(false);
                stDiscovery.Text = ids.Length > 0 ? ("приборов: " + ids.Length) : "приборы не обнаружены";
                if (ids.Length == 0) throw new ETestFailure(stDiscovery.Text);
                foreach (var id in ids)
                {
                    var dn = Convert.ToInt16(ts.readTag(id.nt, SysTag.DN));
                    var m = new MeterData { SN = id.serialNo, NT = id.nt, DN = dn, accK = 0.0 };
                    corrDataList.Add(m);
                }
                cFrame.attachDataSource(corrDataList);
                startTime = DateTime.Now;
                runEnabled = true;
                var readKErrcnt = 0;
                while (runEnabled)
                {
                    Sleep(300);
                    lock (corrDataList)
                    {
                        foreach (var m in corrDataList)
                        {
                            var prevValue = m.K;
                            try
                            {
                                m.K = (float)ts.readTag(m.NT, SysTag.K);
                                m.commError = null;
                                readKErrcnt = 0;
                            }
                            catch (Exception ex)
                            {
                                // On a failed read the previous K is kept and is still counted
                                // below as a sample, while the error text goes to the table.
                                m.K = prevValue;
                                m.commError = string.IsNullOrEmpty(ex.Message) ? "!?" : ex.Message;
                                cFrame.RefreshTable();
                                readKErrcnt++;
                            }
                            // readKErrcnt is shared by all meters and reset by any successful
                            // read. So three failures in a row across the whole list trigger a
                            // disconnect, a one-second pause and a reconnect. Errors from
                            // Disconnect are ignored, and the reconnect count is shown on the
                            // frame.
                            if (readKErrcnt >= 3)
                            {
                                try
                                {
                                    ts.Disconnect();
                                    Test.Sleep(1000);
                                }
                                catch { }
                                doConnect();
                                ioerrcnt++;
                                cFrame.SetAdsErrCnt(ioerrcnt);
                                readKErrcnt = 0;
                            }
                            m.nIterations++;
                            // The first sample after a reset seeds Kmin and Kmax and clears the
                            // sums.
                            if (m.nIterations == 1)
                            {
                                m.Kmax = m.K;
                                m.Kmin = m.K;
                                m.accSq = 0.0;
                                m.accK = 0.0;
                            }
                            if (m.K > m.Kmax) m.Kmax = m.K;
                            if (m.K < m.Kmin) m.Kmin = m.K;
                            //сумма K для среднего значения
                            var prevKavg = m.nIterations > 1 ? m.accK / (m.nIterations - 1) : m.K;
                            m.accK += m.K;
                            //сумма квадратов отклонений для стандартного отклонения относительно среднего
                            //(от прежнего и от нового среднего, по Уэлфорду)
                            m.accSq += (m.K - prevKavg) * (m.K - m.Kavg);

                            // Checked after every meter so a cancel can stop the loop mid-pass;
                            // the outer finally then disables the frame.
                            CheckCancel();
                        }
                        // A pending request is served by the set's Diagnostics test and the result
                        // is shown in a text window. The finally clears the request, so it runs
                        // only once even if it throws.
                        if (ntToDiag != null)
                            try
                            {
                                var diagTest = (Diagnostics)ts.AllTests.FirstOrDefault(x => x.GetType() == typeof(Diagnostics));
                                var diagResults = diagTest.GetDiagnostics(ts.m4proto, (byte)ntToDiag);
                                var caption = string.Format("Системная диагностика прибора SN={0} NT={1}", snToDiag, ntToDiag.Value);
                                Galsanor.WinUtils.NotepadHelper.ShowMessage(diagResults, caption);
                            }
                            finally
                            {
                                ntToDiag = null;
                                snToDiag = -1;
                            }
                    }
                    var elapsed = DateTime.Now - startTime;
                    // Whole days are folded into the hours, so 1 day, 2 hours, 3 minutes and 4
                    // seconds shows as 26:03:04.
                    cFrame.SetElapsedLabel(string.Format("{0:00}:{1:00}:{2:00}", elapsed.Days * 24 + elapsed.Hours, elapsed.Minutes, elapsed.Seconds));
                    cFrame.RefreshTable();
                }
            }
            finally { cFrame.Enabled = false; }
        }
    } //class
}
