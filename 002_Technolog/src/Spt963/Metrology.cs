/*
 * Runs the metrology test for a device: each entry in a fixed channel table is shown in a results
 * grid with its tag, name and limits. The limits are read from public range fields found by name
 * through reflection. The test then connects, switches to the Verify database mode, sets the SKS6
 * stand's resistance, current and frequency measures, and waits a fixed time. Next it reads every
 * channel that has limits in one call. Each reading is written to the grid and to the public
 * result field named after the transliterated channel name, then checked against its range.
 * Unparsable or out-of-range readings are marked, and the test fails after the grid is refreshed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Galsanor.WinUtils;
using Technolog.SP6T;

namespace Technolog.Spt963
{
    /// <summary>
    /// Setup values (sks_*, nr_*) and results must stay public fields, because they are found by
    /// name through reflection; renaming one makes the lookup throw an internal-error exception.
    /// </summary>
    class Metrology : Test
    {
        /// <summary>
        /// One channel: tag is sent to ReadTags, name is shown and transliterated to find the
        /// result field, rangeVarName names the nr_ field holding its limits; range, rowIndex and
        /// value are filled in during InternalExecute.
        /// </summary>
        internal class mVar { internal string tag; internal string name; internal string rangeVarName; internal FloatRange range; internal int rowIndex; internal double value;
            public mVar(string tag, string name, string rangeVarName) { this.tag = tag; this.name = name; this.rangeVarName = rangeVarName; }
        }

        /// <summary>
        /// Applied to the stand with Set_R and shown in ohms in the status label.
        /// </summary>
        [Parameter(Description = "СКС6 мера R", Editor = EditorKind.SKS6_R)]
        public double sks_R;

        /// <summary>
        /// The same value is applied to all four current outputs 0..3 and shown in mA.
        /// </summary>
        [Parameter(Description = "СКС6 мера I0..I3", Editor = EditorKind.SKS6_I)]
        public double sks_I;

        /// <summary>
        /// Applied to both frequency outputs 0 and 1 and shown in Hz.
        /// </summary>
        [Parameter(Description = "СКС6 меры F0, F1", Editor = EditorKind.SKS6_F)]
        public double sks_F;

        /// <summary>
        /// One nr_ field can serve several channels, as listed in spt963vars; leaving a range null
        /// drops those channels from reading and checking, so their grid rows show only tag and
        /// name.
        /// </summary>
        [Parameter(Description = "Диапазон Tт1,7")]
        public FloatRange nr_Tt17;

        [Parameter(Description = "Диапазон Tт2,8")]
        public FloatRange nr_Tt28;

        [Parameter(Description = "Диапазон Tт3-5,9-11,13-15")]
        public FloatRange nr_Tt315;

        [Parameter(Description = "Диапазон Tт4,10")]
        public FloatRange nr_Tt410;

        [Parameter(Description = "Диапазон Tт5,11")]
        public FloatRange nr_Tt511;

        [Parameter(Description = "Диапазон Tт6,12,16")]
        public FloatRange nr_Tt616;

        [Parameter(Description = "Диапазон dTп1")]
        public FloatRange nr_dTp1;

        [Parameter(Description = "Диапазон dPт1,7")]
        public FloatRange nr_dPt17;

        [Parameter(Description = "Диапазон Pт1,7")]
        public FloatRange nr_Pt17;

        [Parameter(Description = "Диапазон Qoт2,8")]
        public FloatRange nr_Qt28;

        [Parameter(Description = "Диапазон Qт3,9,13")]
        public FloatRange nr_Qt313;

        [Parameter(Description = "Диапазон Qoт5,11,15")]
        public FloatRange nr_Qt515;

        [Parameter(Description = "Диапазон gт4,10,14")]
        public FloatRange nr_gt414;

        [Parameter(Description = "Диапазон gт6,12,16")]
        public FloatRange nr_gt616;

        [Parameter(Description = "Диапазон Tхв")]
        public FloatRange nr_Thv;

        [Parameter(Description = "Диапазон Pхв")]
        public FloatRange nr_Phv;

        [Parameter(Description = "Диапазон Tнв")]
        public FloatRange nr_Tnv;

        /// <summary>
        /// Result fields hold the reading as text formatted with its range's FractionalDigits; a
        /// field is left untouched when its channel has no range or its reply fails to parse.
        /// </summary>
        [Result(Description = "Измеренное значение Tт1")]
        public string Tt1;

        [Result(Description = "Измеренное значение Tт2")]
        public string Tt2;

        [Result(Description = "Измеренное значение Tт3")]
        public string Tt3;

        [Result(Description = "Измеренное значение Tт4")]
        public string Tt4;

        [Result(Description = "Измеренное значение Tт5")]
        public string Tt5;

        [Result(Description = "Измеренное значение Tт6")]
        public string Tt6;

        [Result(Description = "Измеренное значение Tт7")]
        public string Tt7;

        [Result(Description = "Измеренное значение Tт8")]
        public string Tt8;

        [Result(Description = "Измеренное значение Tт9")]
        public string Tt9;

        [Result(Description = "Измеренное значение Tт10")]
        public string Tt10;

        [Result(Description = "Измеренное значение Tт11")]
        public string Tt11;

        [Result(Description = "Измеренное значение Tт12")]
        public string Tt12;

        [Result(Description = "Измеренное значение Tт13")]
        public string Tt13;

        [Result(Description = "Измеренное значение Tт14")]
        public string Tt14;

        [Result(Description = "Измеренное значение Tт15")]
        public string Tt15;

        [Result(Description = "Измеренное значение Tт16")]
        public string Tt16;

        [Result(Description = "Измеренное значение dTп1")]
        public string dTp1;

        [Result(Description = "Измеренное значение dPт1")]
        public string dPt1;

        [Result(Description = "Измеренное значение dPт7")]
        public string dPt7;

        [Result(Description = "Измеренное значение Pт1")]
        public string Pt1;

        [Result(Description = "Измеренное значение Pт7")]
        public string Pt7;

        [Result(Description = "Измеренное значение Qoт2")]
        public string Qt2;

        [Result(Description = "Измеренное значение Qoт3")]
        public string Qt3;

        [Result(Description = "Измеренное значение Qoт5")]
        public string Qt5;

        [Result(Description = "Измеренное значение Qoт8")]
        public string Qt8;

        [Result(Description = "Измеренное значение Qoт9")]
        public string Qt9;

        [Result(Description = "Измеренное значение Qoт11")]
        public string Qt11;

        [Result(Description = "Измеренное значение Qoт13")]
        public string Qt13;

        [Result(Description = "Измеренное значение Qoт15")]
        public string Qt15;

        [Result(Description = "Измеренное значение Tхв")]
        public string Thv;

        [Result(Description = "Измеренное значение Pхв")]
        public string Phv;

        [Result(Description = "Измеренное значение Tнв")]
        public string Tnv;

        [Result(Description = "Измеренное значение gт4")]
        public string gt4;

        [Result(Description = "Измеренное значение gт6")]
        public string gt6;

        [Result(Description = "Измеренное значение gт10")]
        public string gt10;

        [Result(Description = "Измеренное значение gт12")]
        public string gt12;

        [Result(Description = "Измеренное значение gт14")]
        public string gt14;

        [Result(Description = "Измеренное значение gт16")]
        public string gt16;

        /// <summary>
        /// Columns used: 0 tag, 1 name, 2 limits, 3 measured value, 4 failure mark "!".
        /// </summary>
        Spt6ResultsFrame MyFrame;

        VSLabel stSks;
        VSProgressBar stWait;
        VSUserControl stResults;

        mVar[] devVars;
        /// <summary>
        /// Table order sets the grid row order and the order of tags in the ReadTags call; several
        /// channels share one range field.
        /// </summary>
        mVar[] spt963vars = new mVar[] {
            new mVar("156т01",  "Tт1", "nr_Tt17" ),
            new mVar("156т02",  "Tт2", "nr_Tt28" ),
            new mVar("156т03",  "Tт3", "nr_Tt315" ),
            new mVar("156т04",  "Tт4", "nr_Tt315" ),
            new mVar("156т05",  "Tт5", "nr_Tt315" ),
            new mVar("156т06",  "Tт6", "nr_Tt616" ),
            new mVar("156т07",  "Tt7", "nr_Tt17" ),
            new mVar("156т08",  "Tт8", "nr_Tt28" ),
            new mVar("156т09",  "Tt9", "nr_Tt315" ),
            new mVar("156т10",  "Tт10", "nr_Tt315" ),
            new mVar("156т11",  "Tт11", "nr_Tt315" ),
            new mVar("156т12",  "Tт12", "nr_Tt616" ),
            new mVar("156т13",  "Tt13", "nr_Tt315" ),
            new mVar("156т14",  "Tт14", "nr_Tt315" ),
            new mVar("156т15",  "Tт15", "nr_Tt315" ),
            new mVar("156т16",  "Tт16", "nr_Tt616" ),
            new mVar("171т02",  "Qт2", "nr_Qt28" ),
            new mVar("171т03",  "Qт3", "nr_Qt313" ),
            new mVar("171т04",  "gт4",  "nr_gt414" ),
            new mVar("171т05",  "Qт5", "nr_Qt515" ),
            new mVar("171т06",  "gт6", "nr_gt616" ),
            new mVar("171т08",  "Qт8", "nr_Qt28" ),
            new mVar("171т09",  "Qт9", "nr_Qt313" ),
            new mVar("171т10",  "gт10", "nr_gt414" ),
            new mVar("171т11",  "Qт11", "nr_Qt515" ),
            new mVar("171т12",  "gт12", "nr_gt616" ),
            new mVar("171т13",  "Qт13", "nr_Qt313" ),
            new mVar("171т14",  "gт14", "nr_gt414" ),
            new mVar("171т15",  "Qт15", "nr_Qt515" ),
            new mVar("171т16",  "gт16", "nr_gt616" ),
            new mVar("340п1",  "dTп1", "nr_dTp1" ),
            new mVar("150т01",  "dPт1",  "nr_dPt17" ),
            new mVar("150т07",  "dPт7",  "nr_dPt17" ),
            new mVar("154т01",  "Pт1",  "nr_Pt17" ),
            new mVar("154т07",  "Pт7",  "nr_Pt17" ),
            new mVar("066",  "Pхв",  "nr_Phv" ),
            new mVar("065",  "Tхв",  "nr_Thv" ),
            new mVar("063",  "Tнв",  "nr_Tnv" ),

        };

        /// <summary>
        /// Taken from OwnerSet at the start of each run; the "as" cast gives null when the owner is
        /// not an SPBusTestSet.
        /// </summary>
        SPBusTestSet ts;

        /// <summary>
        /// Steps get indices 0..2 in the order they run; the frame is sized to the channel count
        /// here, so devVars must be assigned before it is created.
        /// </summary>
        public Metrology(TestSet Set, string Name, string Description, string[] Args) : base(Set, Name, Description, Args)
        {
            stSks = new VSLabel(this, 0, "Установка мер стенда СКС6", "");
            stWait = new VSProgressBar(this, 1, "Ожидание результатов измерений");
            // devVars is the spt963vars array itself, so its mVar objects keep range, rowIndex and
            // value from a previous run until they are overwritten.
            devVars = spt963vars;
            MyFrame = new Spt6ResultsFrame(devVars.Length);
            stResults = new VSUserControl(this, 2, "Результаты измерений", MyFrame, UserControlHeightMode.Fixed);
        }

        protected override void InternalExecute()
        {
            ts = OwnerSet as SPBusTestSet;

            MyFrame.ResetVisuals();
            // Collected once and used both to look up range fields and to write result fields.
            var flds = GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
            for (int i = 0; i < devVars.Length; i++)
            {
                var v = devVars[i];
                MyFrame.SetCell(0, i, v.tag);
                MyFrame.SetCell(1, i, v.name);
                // The limits field is found by the name the mVar holds.
                var f = flds.SingleOrDefault(x => x.Name == v.rangeVarName);
                // A misspelled rangeVarName stops the test before the device is contacted.
                if (f == null)
                    throw new Exception("внутренняя ошибка: отсутствует переменная-диапазон " + v.rangeVarName);
                v.range = (FloatRange)f.GetValue(this);
                if (v.range != null)
                    MyFrame.SetCell(2, i, v.range.ToString());
                // rowIndex keeps the grid row, so after channels without limits are filtered out
                // each reading still lands in its own row.
                v.rowIndex = i;
            }

            ts.Connect();

            stSks.Active = true;
            // Measurements are taken in the Verify database mode.
            ts.SwitchDbMode(Spt6DbMode.Verify, DBModeSwitchOptions.None);
            stSks.Text = "...";

            // The stand is opened before any Set_ call; after the measures are set it is switched
            // to mode F.
            ts.OpenSks();
            ts.sks6.Set_R(this.sks_R);
            ts.sks6.Set_I(0, this.sks_I);
            ts.sks6.Set_I(1, this.sks_I);
            ts.sks6.Set_I(2, this.sks_I);
            ts.sks6.Set_I(3, this.sks_I);
            ts.sks6.Set_F(0, this.sks_F);
            ts.sks6.Set_F(1, this.sks_F);
            ts.sks6.SwitchFNMode(Sks.FNMode.F);
            stSks.Text = "I=" + sks_I.ToString() + " мА; R=" + sks_R.ToString() + " Ом; F=" + sks_F.ToString() + " Гц";

            // задержка 
            stWait.Active = true;
            // Fixed settling wait of 18 one-second ticks, about 18 s, before reading.
            for (int i = 0; i < 18; i++)
            {
                // Integer percentage: i=0 gives 5, i=8 gives 50, i=17 gives 100.
                stWait.Progress = (i + 1) * 100 / 18;
                Sleep(1000);
            }

            stResults.Active = true;
            // Only channels with limits are read, and all of them are read in a single ReadTags
            // call.
            var curVars = devVars.Where(x => x.range != null).ToArray();
            var tagNames = new List<string>();
            foreach (var v in curVars) tagNames.Add(v.tag);
            // Replies are matched to channels by position, res[i] to curVars[i], so the tag list
            // is built in curVars order.
            var res = ts.ReadTags(tagNames.ToArray());
            bool failed = false;
            for (int i = 0; i < curVars.Length; i++)
            {
                var v = curVars[i];
                bool rangeFail = false;
                try {
                    // Parsed with '.' as the decimal separator whatever the PC's locale; an
                    // unparsable reply throws FormatException, which is caught below and counted
                    // as out of range.
                    double d = Convert.ToDouble(res[i], System.Globalization.CultureInfo.InvariantCulture);
                    curVars[i].value = d;

                    // The Cyrillic channel name is transliterated letter by letter to find the
                    // matching public result field, e.g. "Qт2" becomes "Qt2" and "Tхв" becomes
                    // "Thv".
                    var latName = v.name.Replace('т', 't').Replace('п', 'p').Replace('о', 'o').Replace('х', 'h').Replace('в', 'v').Replace('н', 'n');
                    var f = (from x in flds where x.Name == latName select x).SingleOrDefault();
                    if (f == null) throw new Exception("внутренняя ошибка: отсутствует переменная-результат " + latName);
                    // The digit count comes from the range, e.g. FractionalDigits 2 gives the
                    // format "0.00" and turns 5.1 into "5.10".
                    var s = v.value.ToString("0." + new String('0', v.range.FractionalDigits));
                    MyFrame.SetCell(3, v.rowIndex, s);
                    f.SetValue(this, s);

                    // The check runs after the value is shown and stored, so an out-of-range
                    // reading is still recorded.
                    rangeFail = !v.range.Check(d);
                }
                catch (FormatException) { rangeFail = true; }
                if (rangeFail)
                {
                    MyFrame.SetCell(4, v.rowIndex, "!");
                    failed = true;
                }
            }
            // The grid is refreshed before the failure is thrown, so every value and mark is
            // visible.
            MyFrame.RefreshGrid();
            if (failed) throw new ETestFailure("Выход измерений за границы диапазона");

        }
    }
}
