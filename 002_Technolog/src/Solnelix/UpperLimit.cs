/*
 * Writes a flowmeter's upper flow limit Gv together with the parameters tied to it, then waits for
 * the load switch to be released. InternalExecute reads and shows the current Gv, then runs
 * showForm on the main form's thread to collect the chosen limit, precision level and orifice
 * type. The limit selects a row from the narrow or standard definition table. That row's values go
 * to the device in a single writeTags call, and the orifice flag is added only when the firmware
 * version allows it.
 */
using System;
using System.Windows.Forms;
using Galsanor.WinUtils;
using Technolog.M4T;
using Galsanor.Comms.Protocols.M4;
using System.Linq;

namespace Technolog.Solnelix
{
    public class UpperLimit : Test
    {
        /// <summary>
        /// Result field holding the Gv value that was written.
        /// </summary>
        [Result(Description = "Заданное значение Gv")]
        public string Gv;

        VSLabel stCurrentGv, stSetup, stWaitSwitch;

        NORTATRA410TestSet ts;

        DialogResult formResult;
        int upperLimit;
        PrecisionLevel precision;
        Orifice orifType;

        public UpperLimit(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args)
        {
            stCurrentGv = new VSLabel(this, 0, "текущее значение Gв", "");
            stSetup = new VSLabel(this, 1, "ввод параметров", "");
            stWaitSwitch = new VSLabel(this, 2, "контроль ключа \"ЗАГРУЗКА\"", "");
        }

        /// <summary>
        /// Runs on the UI thread through Invoke. The dialog's values are copied into fields before
        /// it is disposed, so InternalExecute can read them once Invoke returns.
        /// </summary>
        void showForm()
        {
            using (var dlg = new UpperLimitForm())
            {
                formResult = dlg.ShowDialog();
                upperLimit = dlg.UpperLimit;
                precision = dlg.Precision;
                orifType = dlg.NarrowOrifice ? Orifice.Narrow : Orifice.Std;
            }
        }

        protected override void InternalExecute()
        {
            ts = (NORTATRA410TestSet)OwnerSet;

            stCurrentGv.Activate("...");
            ts.Connect(null);
            string currentValue = Convert.ToString(ts.readTag(255, SysTag.GV));
            // An empty reading is shown as not set instead of a blank label.
            if (string.IsNullOrEmpty(currentValue))
                currentValue = "<не задано>";
            stCurrentGv.Text = currentValue;

            stSetup.Activate("...");

            MainForm.Instance.Invoke(new Action(showForm));
            if (formResult != DialogResult.OK)
                throw new ETestFailure("отмена");

            // Single throws unless exactly one row has Qmax equal to the chosen limit, so a limit
            // missing from the chosen table ends the test with an exception.
            var fmDef = (orifType == Orifice.Narrow) ? NORTATRA410TestSet.fmDefs_Narrow.Single(x => x.Qmax == upperLimit) :
                                                       NORTATRA410TestSet.fmDefs_Std.Single(x => x.Qmax == upperLimit);
            var listTags = new System.Collections.Generic.List<TagWriteData>
                            {
                                new TagWriteData { channel = 0, ordinal = (int)SysTag.GV, value = upperLimit.ToString() },
                                new TagWriteData { channel = 0, ordinal = 9, value = fmDef.Gn.ToString() },
                                new TagWriteData { channel = 0, ordinal = 10, value = fmDef.Gno.ToString() },
                                new TagWriteData { channel = 0, ordinal = (int)SysTag.DN, value = fmDef.DN.ToString() },
                                new TagWriteData { channel = 0, ordinal = (int)SysTag.C, value = fmDef.C_ltrpp.ToString() }
                            };
            // The precision tag is written only when a level was chosen in the dialog.
            if (precision != PrecisionLevel.Undefined)
                listTags.Add(new TagWriteData { channel = 0, ordinal = 12, value = precision.MeterUTnum.ToString() });
            //проверяем версию резидентного ПО прибора и вводим значения Gв,Gн,Gно, DN, C, УТ (если возможно)
            var splitVer = ts.FirmwareVersion.Split(new char[] { '.' });
            // The version must have exactly five dot-separated fields, and Convert.ToUInt16 below
            // throws on a field that is not numeric.
            if (splitVer.Length != 5)
                throw new Exception("некорректный формат версии ПО расходомера");
            // The fourth and fifth fields are checked separately. With 1 and 14 the version
            // passes, while 2 and 5 still warn because 5 is below 14.
            if (Convert.ToUInt16(splitVer[3]) < 1 || Convert.ToUInt16(splitVer[4]) < 14)
            {
                var msg = "Ввод параметра ПЗК невозможен для версии резидентного ПО " + ts.FirmwareVersion;
                // Cancel fails the test; OK continues and writes the other tags without the
                // orifice flag.
                if (Test.MessageBoxInvoke(msg + ". Рекомендуется обновление резидентного ПО. Игнорировать предупреждение и продолжить?",
                                    MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.Cancel)
                    throw new ETestFailure(msg);
            }
            else
                listTags.Add(new TagWriteData { channel = 0, ordinal = 15, value = (orifType == Orifice.Narrow) ? "1" : "0" });
            // All collected tags are sent in one call.
            ts.writeTags(255, listTags.ToArray());

            Gv = upperLimit.ToString();
            stSetup.Text = string.Format("OK, Gв={0} м³/ч, Gн={1} м³/ч, Gно={2} м³/ч, DN={3} мм, C={4} л/имп", upperLimit, fmDef.Gn, fmDef.Gno, fmDef.DN, fmDef.C_ltrpp);
            if (precision != PrecisionLevel.Undefined)
                stSetup.Text += ", УТ=" + precision.ToString();

            stWaitSwitch.Activate("Снимите перемычку Х7");
            stWaitSwitch.Blinking = true;
            try
            {
                // Polls the load switch every 100 ms until it reads anything other than 1. The
                // finally stops the blinking even if a read throws.
                while (Convert.ToInt32(ts.readTag(255, SysTag.LOAD_SW)) == 1)
                    Test.Sleep(100);
                stWaitSwitch.Text = "OK";
            }
            finally { stWaitSwitch.Blinking = false; }
        }
    }
}
