/*
 * Runs a flowmeter test over several meters attached to one test set, either measuring only or, in
 * Calibration mode, also writing new coefficients into the meters. InternalExecute finds the
 * meters and requires them all to share DN and Qmin. It then polls each meter's flow once a
 * second, tracks whether every meter is stable, and while they are it accumulates averages, spread
 * and error against the reference flow. The same loop switches the pulse price between Cv and Cn
 * as the mean flow crosses Qgr, either on its own or by asking the user. Frame events arrive
 * through onFormEvent, and their handlers lock metersList just as each loop pass does, so sampling
 * Qп, toggling meters and calibrating work on a consistent set of readings.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using Galsanor.Utils;
using Galsanor;
using System.Drawing;
using Diameter = Technolog.Solnelix.Diameters;

namespace Technolog.Solnelix
{
    public class DMCal : Test
    {
        /// <summary>
        /// Chosen by the first constructor argument; Calibration mode adds the log pane and the
        /// per-meter warnings built in the measuring loop.
        /// </summary>
        public enum TestMode
        {
            DirectMeasure = 0,
            Calibration = 1
        }
        /// <summary>
        /// Kst is a percentage that scales each meter's stability band in the measuring loop, so a
        /// larger value lets larger pass-to-pass changes still count as stable.
        /// </summary>
        [Parameter(Name = "Kст", Description = "коэффициент стабилизации, %")]
        public double Kst;
        /// <summary>
        /// Qgr sets two switching points with a 5% gap: the price goes to Cv above 1.05·Qgr and to
        /// Cn below Qgr, and between them nothing changes. With Qgr = 10, a mean flow of 10.3 keeps
        /// whatever price is set.
        /// </summary>
        [Parameter(Name = "Qгр", Description = "граничное значение расхода для изменения цены импульса, м3/ч")]
        public double Qgr;
        [Parameter(Name = "Св", Description = "цена импульса, используемая при расходах выше Qгр, л/имп.")]
        public double Cv;
        [Parameter(Name = "Сн", Description = "цена импульса, используемая при расходах ниже Qгр, л/имп.")]
        public double Cn;
        /// <summary>
        /// When false, each threshold crossing after the first pass opens a dialog proposing Cv or
        /// Cn instead of writing it directly.
        /// </summary>
        [Parameter(Name = "авто-С", Description = "автоматическое изменение цены импульса")]
        public bool autoC = false;

        DMCalFrame dFrame;
        VSUserControl stTable;

        /// <summary>
        /// The log frame is created only in Calibration mode, so log does nothing in DirectMeasure
        /// mode.
        /// </summary>
        DMCalLogFrame logFrame;
        VSUserControl stLog;

        /// <summary>
        /// Created stopped; it runs only while requestUserC shows its dialog.
        /// </summary>
        System.Threading.Timer adsKeepaliveTimer;

        internal readonly TestMode testMode;

        /// <summary>
        /// Cleared by the exit event; the loop checks it once per pass, so the test ends after the
        /// current pass.
        /// </summary>
        bool runAllowed;
        #region Helpers
        /// <summary>
        /// Assigned at the start of InternalExecute; also the lock that keeps the loop's reads and
        /// the keepalive timer's reads from overlapping.
        /// </summary>
        internal NORTATRA410TestSet ts;
        /// <summary>
        /// Rebuilt on each run; the measuring loop and the form-event handlers lock this list while
        /// they use it.
        /// </summary>
        List<MeasureData> metersList;
        /// <summary>
        /// Moment all meters became stable; DateTime.MinValue means not stable, which the warning
        /// and confirmation checks treat as too short.
        /// </summary>
        DateTime stabTime;

        /// <summary>
        /// Record which of Cv and Cn was last written, so setC does not rewrite the same price on
        /// every call.
        /// </summary>
        bool Cv_set, Cn_set;

        /// <summary>
        /// Drives the highlight on the pulse-price label: setC starts it, and it stops itself after
        /// 60 s.
        /// </summary>
        System.Timers.Timer CLabelColorTimer;

        /// <summary>
        /// Total attempts per write, including the first one.
        /// </summary>
        const int WRITE_ATTEMPTS = 4;

		/// <summary>
		/// DN and Qmin shared by all meters; taken from the first meter and checked against each
		/// later one.
		/// </summary>
		Diameter commonDia;
		float? commonQmin;

        void log(string msg)
        {
            if (logFrame == null) return;
            logFrame.appendText(DateTime.Now.ToString("dd.MM.yy HH:mm:ss") + " " + msg + "\r\n");
        }
        #endregion

        /// <summary>
        /// Args[0] must name a TestMode, for example "Calibration" or its number "1"; otherwise
        /// construction fails.
        /// </summary>
        public DMCal(TestSet Set, string Name, string Description, string[] Args) :
            base(Set, Name, Description, Args)
        {
            if (Args.Length < 1 || !Enum.TryParse(Args[0], out testMode))
            {
                throw new ArgumentException("режим теста не задан или некорректен");
            }

            dFrame = new DMCalFrame(testMode, onFormEvent);
            // The frame stays disabled until InternalExecute enables it, and it is disabled again
            // when the run ends.
            dFrame.Enabled = false;
            stTable = new VSUserControl(this, 0, "", dFrame, UserControlHeightMode.MatchVisible);
            if (testMode == TestMode.Calibration)
            {
                logFrame = new DMCalLogFrame();
                stLog = new VSUserControl(this, 1, "", logFrame, UserControlHeightMode.Fixed);
            }

            CLabelColorTimer = new System.Timers.Timer(60000);
            CLabelColorTimer.Elapsed += CLabelColorTimer_Elapsed;

            // A due time and period of -1 leave the timer stopped until requestUserC changes them.
            adsKeepaliveTimer = new System.Threading.Timer(onAdsKeepaliveTimer, this, -1, -1);

            // Restores the reference flow saved by an earlier etaFlowChanged event; Set must be a
            // NORTATRA410TestSet.
            dFrame.EtaFlow = ((NORTATRA410TestSet)Set).storedQe;

        }

        /// <summary>
        /// Handlers use ts and metersList, which are assigned in InternalExecute, the only span in
        /// which the frame is enabled. The calibration delegates read EtaFlow.Value, and
        /// doCalibration returns before calling them if EtaFlow is null.
        /// </summary>
        void onFormEvent(DMCalFrame.EventKind evt)
        {
            switch (evt)
            {
                case DMCalFrame.EventKind.etaFlowChanged:
                    if (dFrame.EtaFlow.HasValue)
                    {
                        // The value is saved only when it changes, which avoids a settings write
                        // for every unchanged edit.
                        if (dFrame.EtaFlow.Value != ts.storedQe)
                        {
                            ts.storedQe = dFrame.EtaFlow.Value;
                            ts.SaveLocalSettings();
                        }
                    }
                    break;
                case DMCalFrame.EventKind.RestartAveraging:
                    // Dropping AllStable makes the next pass see every meter stable and call
                    // onStabilization, which restarts the averages from zero; an unstable meter
                    // delays that restart until it settles.
                    onDestabilization();
                    break;
                case DMCalFrame.EventKind.SampleQp:
                    sampleQp();
                    break;
				// GK writes the reference flow itself and does not use Qп, so meters without Qп
				// are still calibrated.
				case DMCalFrame.EventKind.gK:
					doCalibration(SysTag.GK, false, (mi, cv) =>
					{
						return dFrame.EtaFlow.Value;
					});
					break;
                // KV becomes the ratio of reference flow to the meter's sampled flow: Qэ = 35 and
                // Qп = 34.5 give 1.014493 after realToCoeffString.
                case DMCalFrame.EventKind.kV:
					doCalibration(SysTag.KV,
						true,
						(mi, cv) =>
						{
							return dFrame.EtaFlow.Value / mi.Qp.Value;
						});
                    break;
                // KN shifts the current value by the difference: Qэ = 0.56, Qп = 0.55 and a
                // current value of 0.02 give 0.03. KZ below uses the same rule.
                case DMCalFrame.EventKind.kN:
                    doCalibration(SysTag.KN,
						true, 
						(mi, cv) => 
						{
                            return dFrame.EtaFlow.Value - mi.Qp.Value + cv;
                        });
                    break;
                case DMCalFrame.EventKind.kZ:
                    doCalibration(SysTag.KZ,
						true,
						(mi, cv) => 
						{
                            return dFrame.EtaFlow.Value - mi.Qp.Value + cv;
                        });
                    break;
                case DMCalFrame.EventKind.exit:
                    runAllowed = false;
                    break;
                case DMCalFrame.EventKind.toggleSelectAll:
                    toggleSelectAll();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("evt");
            }
        }

        /// <summary>
        /// Enabled is set the same way for every meter. If at most half are enabled, all become
        /// enabled; otherwise all become disabled. With 5 meters and 2 enabled, 2 &lt;= 5/2 = 2, so
        /// all are enabled.
        /// </summary>
        void toggleSelectAll()
        {
            lock (metersList)
            {
                var numEnabled = 0;
                foreach (var md in metersList) if (md.Enabled) numEnabled++;
                var newValue = numEnabled <= metersList.Count / 2;
                foreach (var md in metersList)
                {
                    md.Enabled = newValue;
                }
                dFrame.RowsVisibilityChanged();
            }
        }

        /// <summary>
        /// Freezes each enabled meter's current average as Qп. Disabled meters and meters without
        /// an average get null, which later raises QpEmpty and makes KV, KN and KZ skip them.
        /// </summary>
        void sampleQp()
        {
            lock (metersList)
            {
                foreach (var md in metersList)
                {
                    if (md.Qavg != null && md.Enabled)
                    {
                        md.Qp = Galsanor.Utils.Round.RoundToSignificantDigits(md.Qavg.Value, 4);
                    }
                    else
                    {
                        md.Qp = null;
                    }
                }
            }
        }

        /// <summary>
        /// Gives the reference-flow window for adjusting a coefficient, as multiples of the Qmin
        /// shared by all meters. GK uses the KV window. With Qmin = 0.1 the windows are KV
        /// 31.5..37.5, KN 0.53..0.59 and KZ 0.15..0.19 m3/h.
        /// </summary>
        FloatRange getEtaFlowRange(Diameter dia, SysTag tag)
        {
			if (tag == SysTag.GK) tag = SysTag.KV;
			// commonQmin is set in InternalExecute before the first call; calling earlier throws
			// because the nullable has no value.
			var q = commonQmin.Value;
			double q1, q2;
			if (tag == SysTag.KV)
			{
				q1 = q * 315.0;
				q2 = q * 375.0;
			}
			else if (tag == SysTag.KN)
			{
				q1 = q * 5.3;
				q2 = q * 5.9;
			}
			else if (tag == SysTag.KZ)
			{
				q1 = q * 1.5;
				q2 = q * 1.9;
			}
			else
				throw new Exception("unsupported tag");
			
            return new FloatRange(q1, q2, 3);
        }

        /// <summary>
        /// Checks run in this order: validate Qэ, collect per-meter warnings and ask for
        /// confirmations, post one event for the whole run, then write each meter. Every Cancel
        /// returns before anything is posted or written. The warnings come from the last measuring
        /// pass, so they are only filled in Calibration mode.
        /// </summary>
        void doCalibration(SysTag tag, bool dependsOnQp, CalibrationDelegate calFunc)
        {
            log("--- калибровка " + tag.ToString());

            // проверить введенные значения калибровки
            var tagDescr = EnumDescription.GetDescription(tag);
            {
                // Without Qэ the delegates cannot compute a value, so this check stops the
                // calibration with no option to continue.
                if (dFrame.EtaFlow == null)
                {
                    MessageBoxInvoke("не введено значение эталонного расхода", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    log("не введено значение эталонного расхода, отмена");
                    return;
                }
                var etaFlowRng = getEtaFlowRange(commonDia, tag);
                // An out-of-window Qэ is only a warning: OK continues with the same value.
                if (!etaFlowRng.Check(dFrame.EtaFlow.Value))
                {
                    log(string.Format("Текущее значение эталонного расхода Qэ={0} вне диапазона юстировки {1}", dFrame.EtaFlow.Value, tagDescr));
                    var rsp = MessageBoxInvoke(string.Format("Текущее значение эталонного расхода Qэ={0} вне диапазона юстировки {1}: {2}\r\nВыполнить юстировку {1}?", dFrame.EtaFlow.Value, tagDescr, etaFlowRng), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
                    if (rsp != System.Windows.Forms.DialogResult.OK)
                    {
                        log("отмена");
                        return;
                    }
                }
            }

            // проверить информацию приборов и запросить подтверждение
            {
                var significantlyDifferentQs = new System.Text.StringBuilder();
                var significantlyDifferentQavg = new System.Text.StringBuilder();
                lock (metersList)
                {
                    foreach (var md in metersList)
                    {
                        // dontCal is recomputed on every calibration, so a meter skipped earlier
                        // for a missing Qп is tried again once it has one.
                        md.dontCal = false;
                        if (md.Warnings.HasFlag(CalWarnings.QSignificantlyDiffersFromQavg))
                        {
                            significantlyDifferentQavg.AppendFormat("{0}, ", md.device.serialNo);
                            log("№" + md.serialNo.ToString() + " - Q существенно отличается от Qср");
                        }
                        // A missing Qп matters only for KV, KN and KZ; such meters are skipped
                        // with a log line, not through a prompt.
                        if (dependsOnQp)
                        {
                            if (md.Warnings.HasFlag(CalWarnings.QpEmpty))
                            {
                                md.dontCal = true;
                                log("№" + md.serialNo.ToString() + " - не введено значение Qп");
                            }
                            else if (md.Warnings.HasFlag(CalWarnings.QavgSignificantlyDiffersFromQp))
                            {
                                significantlyDifferentQs.AppendFormat("{0}, ", md.device.serialNo);
                                log("№" + md.serialNo.ToString() + " - Qср существенно отличается от Qп");
                            }
                        }
                    }
                    // Drop the trailing ", " left by the last AppendFormat, so "101, 102, "
                    // becomes "101, 102".
                    if (significantlyDifferentQs.Length > 0) significantlyDifferentQs.Remove(significantlyDifferentQs.Length - 2, 2);
                    if (significantlyDifferentQavg.Length > 0) significantlyDifferentQavg.Remove(significantlyDifferentQavg.Length - 2, 2);
                }

                if (dependsOnQp && significantlyDifferentQs.Length > 0)
                {
                    if (MessageBoxInvoke(string.Format("Текущее значение расхода Q преобразователей с заводскими номерами\r\n{0}\r\nсущественно отличается от Qп. Выполнить юстировку?", significantlyDifferentQs), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                }

                // Asks for confirmation when less than three minutes have passed since
                // stabilization, or the meters never stabilized; the loop raises ShortStableTime
                // with the same test.
                if (stabTime == DateTime.MinValue || (DateTime.Now - stabTime).TotalMinutes < 3)
                {
                    log("Прошло недостаточно времени с момента стабилизации расхода");
                    if (MessageBoxInvoke("Прошло недостаточно времени с момента стабилизации расхода. Выполнить юстировку?", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                }

                if (significantlyDifferentQavg.Length > 0)
                {
                    if (MessageBoxInvoke(string.Format("Текущее значение расхода Q преобразователей с заводскими номерами\r\n{0}\r\nсущественно отличается от Qcр. Выполнить юстировку?", significantlyDifferentQavg), MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                }

            }
            // подготовка
            int postedEventCode;
            {
                // Stable time in seconds, 0 when not stable. The returned code ties each per-meter
                // record written below to this event.
                var stableTime = stabTime == DateTime.MinValue ? 0 : (int)(DateTime.Now - stabTime).TotalSeconds;
                postedEventCode = ts.postEvent("DMCal", tag, dFrame.EtaFlow, stableTime, stableSamples);
            }

            // записать калибровку
            int calibratedCnt = 0;

            // Writes happen under the list lock, so the measuring loop waits for the whole run. A
            // write that fails every attempt throws out of here, which leaves later meters
            // unwritten and shows no summary.
            lock (metersList)
            {
                foreach (var md in metersList)
                {
                    if (!md.Enabled)
                    {
                        log(string.Format("пр. №{0}, NT={1} калибровка НЕ выполнена: вручную исключен из списка", md.device.serialNo, md.device.nt));
                        continue;
                    }
                    if (md.dontCal)
                    {
                        log(string.Format("пр. №{0}, NT={1} калибровка НЕ выполнена: не введено значение Qп", md.device.serialNo, md.device.nt));
                        continue;
                    }
                    // Reads the coefficient being adjusted together with K; both go into the
                    // record, but only the first one feeds calFunc.
                    var values = ts.readTags(md.device.nt, tag, SysTag.K);
                    var curCal = Convert.ToDouble(values[0], System.Globalization.NumberFormatInfo.InvariantInfo);
                    var curK = Convert.ToDouble(values[1], System.Globalization.NumberFormatInfo.InvariantInfo);
                    var newCal = calFunc(md, curCal);
                    // The rounded string is what gets written and logged, and its parsed value is
                    // recorded as the new coefficient, so the record matches the device rather
                    // than the raw calFunc result.
                    var newCalStr = realToCoeffString(newCal);
                    writeProtectedTagWithRetries(md.device.serialNo.ToString(), md.device.nt, tag, newCalStr);

                    log(string.Format("пр. №{0}, NT={1} калибровка выполнена: {2} = {3}", md.device.serialNo, md.device.nt, tag, newCalStr));

                    ts.postWriteTag(postedEventCode, md.device.serialNo, md.Qp, curK, md.Kvar, null, md.Q, WarningsToStr(md.Warnings), curCal, Convert.ToDouble(newCalStr, System.Globalization.NumberFormatInfo.InvariantInfo));

                    calibratedCnt++;
                }
            }
            // The total counts every meter in the list, including disabled and skipped ones.
            MessageBoxInvoke(string.Format("При расходе Qэ= {0} м3/ч произведена юстировка {1}.\r\nПреобразователей отъюстировано: {2} из {3}", dFrame.EtaFlow.Value, tagDescr, calibratedCnt, metersList.Count), MessageBoxButtons.OK, MessageBoxIcon.Information);

        }

        /// <summary>
        /// Limits a coefficient to at most eight characters. It formats to six decimals, cuts to
        /// eight characters without rounding, then reparses and reformats to drop trailing zeros.
        /// 123.456789 becomes "123.4567", and 1.10000049 becomes "1.1".
        /// </summary>
        string realToCoeffString(double value)
        {
            var format = "0.######";
            var str = value.ToString(format, System.Globalization.NumberFormatInfo.InvariantInfo);
            str = str.Substring(0, Math.Min(8, str.Length));
            str = double.Parse(str, System.Globalization.NumberFormatInfo.InvariantInfo).ToString(format, System.Globalization.NumberFormatInfo.InvariantInfo);
            return str;
        }

        /// <summary>
        /// Builds the space-separated code list stored with each write record. ShortStableTime
        /// assigns rather than appends, which works because it is tested first.
        /// </summary>
        internal static string WarningsToStr(CalWarnings w)
        {
            string r = "";
            if (w.HasFlag(CalWarnings.ShortStableTime)) r = "сT ";
            if (w.HasFlag(CalWarnings.QeOutOfRange)) r += "Qэ ";
            if (w.HasFlag(CalWarnings.QavgSignificantlyDiffersFromQp)) r += "Qср ";
            if (w.HasFlag(CalWarnings.QSignificantlyDiffersFromQavg)) r += "Q ";
            if (w.HasFlag(CalWarnings.QpEmpty)) r += "Qп  ";
            return r;
        }

        /// <summary>
        /// Number of loop passes since all meters became stable. Each pass lasts at least a second,
        /// so this never exceeds the stable time in seconds.
        /// </summary>
        public int stableSamples { get; private set; }
        /// <summary>
        /// True while every meter, enabled or not, has passed the stability test on each pass since
        /// the last stabilization.
        /// </summary>
        public bool AllStable { get; private set; }

        /// <summary>
        /// Zeros the accumulators but leaves Qavg alone. The next pass raises stableSamples to 1
        /// before dividing, so the averages start from that pass.
        /// </summary>
        void onStabilization()
        {
            lock (metersList)
            {
                foreach (var md in metersList)
                {
                    md.q_acc = 0;
                    md.stdDev_acc = 0;
                    md.errAcc = 0;
                }
                stableSamples = 0;
                AllStable = true;
                stabTime = DateTime.Now;
            }
        }

        /// <summary>
        /// Clears the averaged results so old values are not taken as Qп or shown. The next pass
        /// refills Qavg with the current Q.
        /// </summary>
        void onDestabilization()
        {
            lock (metersList)
            {
                stableSamples = 0;
                foreach (var md in metersList)
                {
                    md.Qavg = null;
                    md.err = null;
                    md.errAvg = null;
                    md.Kvar = null;
                }
                AllStable = false;
                stabTime = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Runs on a timer thread; stopping the timer first makes the highlight fire once instead
        /// of every minute.
        /// </summary>
        void CLabelColorTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CLabelColorTimer.Stop();
            dFrame.SetLabelBackColor(dFrame.labelC, dFrame.panelTestControls.BackColor);
        }

        /// <summary>
        /// A price equal to Cv or Cn is skipped when it is already the one set. Any other value
        /// clears both flags, so the next switch to Cv or Cn writes again. The price goes to every
        /// meter, enabled or not, and then the label is highlighted for a minute.
        /// </summary>
        void setC(double newC)
        {
            if (newC == Cv)
            {
                if (Cv_set) return;
                Cv_set = true;
                Cn_set = false;
            }
            else if (newC == Cn)
            {
                if (Cn_set) return;
                Cv_set = false;
                Cn_set = true;
            }
            else
            {
                Cv_set = false;
                Cn_set = false;
            }

            string newCStr = newC.ToString(System.Globalization.CultureInfo.InvariantCulture);
            foreach (var md in metersList)
            {
                writeTagWithRetries(md.device.serialNo, md.device.nt, SysTag.C, newCStr);
            }

            var txt = "Цена импульса: " + newCStr + " л/имп.";
            dFrame.SetLabelText(dFrame.labelC, txt);
            var color = ControlPaint.Light(Color.YellowGreen);
            dFrame.SetLabelBackColor(dFrame.labelC, color);
            CLabelColorTimer.Start();
        }

        /// <summary>
        /// Tries up to WRITE_ATTEMPTS times with no pause between attempts and logs each failure;
        /// after the last failure it throws with the final error message.
        /// </summary>
        void writeTagWithRetries(int sn, byte nt, SysTag tag, string value)
        {
            string lastError = null;
            for (int i = 0; i < WRITE_ATTEMPTS; i++)
            {
                try
                {
                    ts.writeTag(nt, tag, value);
                }
                catch (Exception ex)
                {
                    lastError = string.Format("s/n {0}: ошибка ввода {1}={2}, {3}", sn, tag, value, ex.Message);
                    log(lastError);
                    continue;
                }
                return;
            }
            throw new Exception(lastError);
        }

        /// <summary>
        /// Same retry pattern as writeTagWithRetries, using writeProtectedTag, which also takes the
        /// serial number as text.
        /// </summary>
        void writeProtectedTagWithRetries(string sn, byte nt, SysTag tag, string value)
        {
            string lastError = null;
            for (int i = 0; i < WRITE_ATTEMPTS; i++)
            {
                try
                {
                    ts.writeProtectedTag(sn, nt, tag, value);
                }
                catch (Exception ex)
                {
                    lastError = string.Format("s/n {0}: ошибка ввода {1}={2}, {3}", sn, tag, value, ex.Message);
                    log(lastError);
                    continue;
                }
                return;
            }
            throw new Exception(lastError);
        }

        /// <summary>
        /// Target of Invoke in requestUserC, so the dialog is shown on the main form's thread.
        /// </summary>
        void showForm(Form f)
        {
            f.ShowDialog();
        }

		/// <summary>
		/// Called at start and again after three failed reads in a row, so the read timeout is
		/// reapplied to each new connection.
		/// </summary>
		void doConnect()
		{
			ts.OpenConnection(null);
			ts.conn.ReadTimeout = 1000;
		}

        #region Test Execution

        protected override void InternalExecute()
        {
            dFrame.Enabled = true;
            try
            {
                #region Connect
                metersList = new List<MeasureData>();
                stabTime = DateTime.MinValue;
				commonDia = Diameter.Undefined;
				commonQmin = null;
                Cv_set = false;
                Cn_set = false;
                // The two flags latch after each price switch so that one crossing acts only once;
                // crossing the other threshold clears the opposite flag.
                var autoCSuspendedByUserV = false;
                var autoCSuspendedByUserN = false;
                var firstQHandled = false;
                runAllowed = true;
                AllStable = false;

                ts = (NORTATRA410TestSet)OwnerSet;

                doConnect();

                var devs = ts.GetAttachedDevices(false);
                // Finding no meters fails the test instead of running with an empty list.
                if (devs.Length == 0) throw new ETestFailure("приборы не обнаружены");

                foreach (var dev in devs)
                {
                    // Read tags
                    var ordinals = new int[] { (int)SysTag.SYSVER, (int)SysTag.GV, 0x09, (int)SysTag.DN, 0x2041, 0x0F };
                    // Every tag is read from channel 0.
                    var channels = new int[ordinals.Length];
                    for (int i = 0; i < channels.Length; i++) channels[i] = 0;
                    var values = ts.readTags(dev.nt, channels, ordinals);
                    var version = Convert.ToString(values[0]);
                    var qmax = Convert.ToSingle(values[1], System.Globalization.NumberFormatInfo.InvariantInfo);
                    var qmin = Convert.ToSingle(values[2], System.Globalization.NumberFormatInfo.InvariantInfo);
                    var dia = (int)Convert.ToUInt32(values[3]);
                    var mfgCode = Convert.ToByte(values[4]);
                    var orificeType = Convert.ToString(values[5]) == "1" ? Orifice.Thick : Orifice.Thin;
                    #region process dia and Qmin
					// Every meter must have DN set and share DN and Qmin with the first meter,
					// because the reference-flow windows are computed once from commonQmin for all
					// of them.
					if (dia == 0) throw new Exception("не задан параметр \"DN\" у расходомера с заводским номером " + dev.serialNo);
					if (commonDia == Diameter.Undefined) commonDia = (Diameter)dia;
					if (commonQmin == null) commonQmin = qmin;
                    
                    if (dia != (int)commonDia) throw new Exception("обнаружены расходомеры с различающимися DN");
                    if (qmin != commonQmin) throw new Exception("обнаружены расходомеры с различающимися Qmin");
                    #endregion
                    // Add to list;
                    var md = new MeasureData(dev, mfgCode, version, qmax, dia, orificeType);
                    metersList.Add(md);
                }
                dFrame.attachDataSource(metersList);

                // Registers or updates each meter before measuring starts.
                foreach (var md in metersList) ts.upsertMeter(md.serialNo, md.mfgCode, md.Version, md.orificeType);

                // The windows stay fixed for the run; the loop uses them for QeOutOfRange.
                var etaFlowRngKV = getEtaFlowRange(commonDia, SysTag.KV);
				var etaFlowRngKN = getEtaFlowRange(commonDia, SysTag.KN);
				var etaFlowRngKZ = getEtaFlowRange(commonDia, SysTag.KZ);
                dFrame.setGaugeRanges(etaFlowRngKZ, etaFlowRngKN, etaFlowRngKV);
                #endregion

                // readErrs counts failed reads in a row across all meters, since any successful
                // read resets it; adsErrCnt counts reconnects for display.
                int readErrs = 0;
                int adsErrCnt = 0;
                while (runAllowed)
                {
                    var loopStart = DateTime.Now;

                    lock (metersList)
                    {
                        double sumQ = 0;
                        double sumErr = 0;

                        var allStabilized = true;
                        var refQ = dFrame.EtaFlow;
                        // Counted at the start of the pass, so the first stable pass divides by 1,
                        // not 0.
                        if (AllStable) stableSamples++;

                        var calcCnt = 0;
                        foreach (var md in metersList)
                        {
                            CheckCancel();

                            md.prevQ = md.Q;
                            // The keepalive timer also locks ts, so the two never read at the same
                            // time.
                            lock (ts)
                            {
                                try
                                {
                                    md.Q = (float)ts.readTag(md.device.nt, SysTag.Q);
                                    md.commError = null;
                                    readErrs = 0;
                                }
                                catch (Exception e)
                                {
                                    // A failed read repeats the previous value, so deltaQ is 0 and
                                    // the meter passes the stability test on this pass whenever
                                    // its band is not zero.
                                    md.Q = md.prevQ;
                                    md.commError = string.IsNullOrEmpty(e.Message) ? "!?" : e.Message;
                                    dFrame.RefreshTable();
									readErrs++;
                                }
                            }
							// After three failures in a row, reconnect: disconnect errors are
							// ignored, and the code waits a second before opening again.
							if (readErrs >= 3)
							{
								try
								{
									ts.Disconnect();
									Sleep(1000);
								}
								catch { }
								doConnect();
								adsErrCnt++;
                                dFrame.SetAdsErrCnt(adsErrCnt);
								readErrs = 0;
							}
                            var deltaQ = md.Q - md.prevQ;
                            // Stability band: Kst percent of Q, widened by kV at low flow. Kst =
                            // 1, Qmax = 100 and Q = 10 give kV = 0.958 and zeroZone = 0.0958, so a
                            // change below 0.0958 between passes counts as stable. Q = 0 makes the
                            // band NaN, and the meter is then unstable.
                            var kV = Math.Abs(0.9 + 0.0058 * md.Qmax / md.Q);
                            var zeroZone = Kst * kV * md.Q / 100.0;

                            if (md.Enabled)
                            {
                                calcCnt++;
                                sumQ += md.Q;
                                // Each enabled meter's change as a percent of its band; the
                                // average over enabled meters is the value shown in label_totSQ.
                                var thisErr = deltaQ / zeroZone * 100.0;
                                sumErr += thisErr;
                            }
                            // Disabled meters still count toward the stability decision, though
                            // not toward the averages.
                            md.stable = Math.Abs(deltaQ) < Math.Abs(zeroZone);
                            allStabilized &= md.stable;

                            if (AllStable)
                            {
                                md.q_acc += md.Q;
                                // Running mean over the stable passes; the spread sum uses the
                                // mean as it stands on each pass.
                                md.Qavg = md.q_acc / stableSamples;
                                md.stdDev_acc += (md.Q - md.Qavg.Value) * (md.Q - md.Qavg.Value);

                                if (stableSamples > 1)
                                {
                                    // Kvar is the sample standard deviation as a percent of Qavg,
                                    // available from the second stable pass onward.
                                    var stdDev = Math.Sqrt(md.stdDev_acc / (stableSamples - 1));
                                    md.Kvar = md.Qavg == null ? (double?)null : stdDev / md.Qavg.Value * 100;
                                }

                                if (refQ != null)
                                {
                                    // Percent error against Qэ: Q = 10.2 with Qэ = 10 gives 2.0,
                                    // and errAvg is the mean of this over the stable passes.
                                    md.err = (md.Q - refQ.Value) / refQ.Value * 100.0;
                                    md.errAcc += md.err.Value;
                                    md.errAvg = md.errAcc / stableSamples;

                                    // The limits depend on Qmax/Qэ. With Qmax = 100 and Qэ = 10
                                    // the ratio is 10, giving sD1e = 0.958, sD2e = 1.016 and both
                                    // DA limits 0.90.
                                    var q_qmax = md.Qmax / refQ.Value;
                                    md.sDA1e = q_qmax <= 200 ? 0.90 : 0.0045 * q_qmax;
                                    md.sDA2e = q_qmax <= 100 ? 0.90 : 0.25 + 0.0065 * q_qmax;
                                    md.sD1e = 0.90 + 0.0058 * q_qmax;
                                    md.sD2e = 0.90 + 0.0116 * q_qmax;
                                }
                                else
                                {
                                    md.err = null;
                                }
                            }
                            else
                            {
                                md.Kvar = null;
                                // Outside a stable period Qavg follows Q, so the display and the
                                // warnings still have a value.
                                md.Qavg = md.Q;
                            }

                            // Warnings are rebuilt on each pass, and only in Calibration mode;
                            // doCalibration reads the ones from the last pass.
                            if (testMode == TestMode.Calibration)
                            {
                                var warn = CalWarnings.None;
                                if (md.Qp == null) warn = warn | CalWarnings.QpEmpty;
                                if (stabTime == DateTime.MinValue || (DateTime.Now - stabTime).TotalMinutes < 3) warn = warn | CalWarnings.ShortStableTime;
                                // Flags Q when it is farther from Qavg than three times sD1e
                                // percent: with sD1e = 0.958 the limit is 2.874%. sD1e exists only
                                // after a stable pass with Qэ entered.
                                if (md.sD1e != null && Math.Abs((md.Q - md.Qavg.Value) / md.Qavg.Value * 100) > Math.Abs(md.sD1e.Value * 3))
                                {
                                    warn = warn | CalWarnings.QSignificantlyDiffersFromQavg;
                                }
                                if (md.Qp != null)
                                {
                                    // Flags the meter when Qп differs from Qavg by more than sD1e
                                    // percent: Qп = 10.2 and Qavg = 10 are 2% apart, which is over
                                    // 0.958.
                                    if (md.sD1e != null && Math.Abs((md.Qp.Value - md.Qavg.Value) / md.Qavg.Value * 100) > Math.Abs(md.sD1e.Value))
                                    {
                                        warn = warn | CalWarnings.QavgSignificantlyDiffersFromQp;
                                    }
                                }
                                else
                                {
                                    md.Warnings |= CalWarnings.QpEmpty;
                                }
                                // Qэ must fall in at least one of the three windows; a missing Qэ
                                // counts as out of range.
                                if (dFrame.EtaFlow != null)
                                {
                                    if (
                                        !etaFlowRngKV.Check(dFrame.EtaFlow.Value) &&
                                        !etaFlowRngKN.Check(dFrame.EtaFlow.Value) &&
                                        !etaFlowRngKZ.Check(dFrame.EtaFlow.Value)
                                        )
                                        warn = warn | CalWarnings.QeOutOfRange;
                                }
                                else
                                {
                                    warn = warn | CalWarnings.QeOutOfRange;
                                }
                                md.Warnings = warn;
                            }
                        }

                        double avgQ;
                        double relErr;
                        // With no enabled meters both values fall to 0, and that 0 still drives
                        // the price switch below.
                        if (calcCnt > 0)
                        {
                            avgQ = sumQ / calcCnt;
                            relErr = sumErr / calcCnt;
                        }
                        else
                        {
                            avgQ = 0;
                            relErr = 0;
                        }

                        // stable timer
                        if (AllStable)
                        {
                            var delta = DateTime.Now - stabTime;
                            // Hours include whole days, so 1 day 2:03:04 shows as 26:03:04.
                            dFrame.SetLabelText(dFrame.labelStableTimer, string.Format("{0:00}:{1:00}:{2:00}", delta.Days * 24 + delta.Hours, delta.Minutes, delta.Seconds));
                        }
                        else dFrame.SetLabelText(dFrame.labelStableTimer, "---");

                        dFrame.setGaugeArrow(avgQ);

                        dFrame.SetLabelText(dFrame.label_totSQ, Galsanor.Utils.Round.RoundToSignificantDigits(relErr, 4).ToString());


                        // On the first pass the price is set directly, with no dialog even when
                        // autoC is off, and the matching flag is latched.
                        if (!firstQHandled)
                        {
                            if (Math.Abs(avgQ) > Math.Abs(Qgr * 1.05))
                            {
                                setC(Cv);
                                autoCSuspendedByUserV = true;
                            }
                            else if (Math.Abs(avgQ) < Math.Abs(Qgr))
                            {
                                setC(Cn);
                                autoCSuspendedByUserN = true;
                            }

                            firstQHandled = true;
                        }


                        // The upper switch point: with Qgr = 10 it is 10.5. The flags latch even
                        // when the user cancels the dialog, so the prompt comes back only after
                        // the flow crosses the other threshold.
                        if (Math.Abs(avgQ) > Math.Abs(1.05 * Qgr))
                        {
                            if (!autoCSuspendedByUserV)
                            {
                                if (autoC)
                                {
                                    setC(Cv);
                                }
                                else
                                {
                                    var userC = requestUserC(Cv);
                                    if (userC != null) setC(userC.Value);
                                }
                                autoCSuspendedByUserV = true;
                                autoCSuspendedByUserN = false;
                            }
                        }
                        else if (Math.Abs(avgQ) < Math.Abs(Qgr))
                        {
                            if (!autoCSuspendedByUserN)
                            {
                                if (autoC)
                                {
                                    setC(Cn);
                                }
                                else
                                {
                                    var userC = requestUserC(Cn);
                                    if (userC != null) setC(userC.Value);
                                }
                                autoCSuspendedByUserN = true;
                                autoCSuspendedByUserV = false;
                            }
                        }

                        // State changes take effect at the end of the pass, so accumulation begins
                        // on the next one.
                        if (allStabilized != AllStable)
                        {
                            if (allStabilized) onStabilization();
                            else onDestabilization();
                        }
                    }

                    dFrame.RefreshTable();

                    var dt = DateTime.Now - loopStart;
                    if (dt.TotalMilliseconds < 1000) Sleep((int)(1000 - dt.TotalMilliseconds)); // wait rest of second
                }
            }
            finally
            {
                dFrame.Enabled = false;
            }
        }

        /// <summary>
        /// Receives the meter and the coefficient value just read from it, and returns the new
        /// value to write.
        /// </summary>
        internal delegate double CalibrationDelegate(MeasureData md, double currentValue);

        /// <summary>
        /// Blocks the measuring thread, which still holds the metersList lock, until the dialog
        /// closes. The keepalive timer locks only ts, so it can poll every 3 s in the meantime.
        /// Returns null unless the user pressed OK.
        /// </summary>
        double? requestUserC(double proposedC)
        {
            ts.PlayAlertSound();
            using (var dlg = new EnterCDialog(proposedC))
            {
                adsKeepaliveTimer.Change(3000, 3000);
                try
                {
                    MainForm.Instance.Invoke(new Action<Form>(showForm), dlg);
                    if (dlg.DialogResult != System.Windows.Forms.DialogResult.OK) return null;
                    return dlg.C;
                }
                finally
                {
                    adsKeepaliveTimer.Change(-1, -1);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Read errors are swallowed because nothing here can report
        /// them.
        /// </summary>
        static void onAdsKeepaliveTimer(object state)
        {
            var test = (DMCal)state;
            lock (test.ts)
            {
                // Polls only the first meter. The list has at least one entry, because a run that
                // finds no meters ends before this timer can start.
                var md = test.metersList[0];
                try
                {
                    test.ts.readTag(md.device.nt, SysTag.Q);
                }
                catch (Exception)
                {
                }
            }
        }
        #endregion
    }
}
