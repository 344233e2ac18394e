/*
 * Runs a measurement check on a device through a test stand. First it uses reflection to read the
 * range parameters and show them in a results table. It then sets the stand's measures, starts
 * calculation section 0, generates the configured pulse counts and closes the section. Next it
 * switches the stand to frequency measures, waits for the device flags, and reads the values from
 * an archive record and from tags. Finally it writes the formatted values into the result fields,
 * marks any out-of-range rows and fails the test if any row fails. The devVars array holds the
 * state that links these steps: each entry ties a table row to its archive index, its range field
 * and its result field, all by field name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;

using Galsanor.Comms.Protocols.M4;
using Galsanor.Utils;
using Technolog.M4T;

namespace Technolog.Spt940
{
    /// <summary>
    /// Public fields marked Parameter are inputs, and fields marked Result receive formatted
    /// strings. InternalExecute finds both kinds by their exact field names through reflection, so
    /// renaming a field also requires changing the matching string in devVars.
    /// </summary>
    class Calculations : Test
    {
        // АТП
        [Parameter(Name = "СКС6 мера N0 - количество импульсов")]
        public ushort sks_N0_count;
        [Parameter(Name = "СКС6 мера N0 - слово управления")]
        public ushort sks_N0_control;

        [Parameter(Name = "СКС6 мера N1 количество импульсов")]
        public ushort sks_N1_count;
        [Parameter(Name = "СКС6 мера N1 - слово управления")]
        public ushort sks_N1_control;

        /// <summary>
        /// This single value is applied to all three current measures I0, I1 and I2.
        /// </summary>
        [Parameter(Name = "СКС6 меры I0..I2", Editor = EditorKind.SKS6_I)]
        public double sks_I;
        [Parameter(Name = "СКС6 мера R", Editor = EditorKind.SKS6_R)]
        public double sks_R;
        /// <summary>
        /// This single value is applied to both frequency measures F0 and F1.
        /// </summary>
        [Parameter(Name = "СКС6 меры F0, F1", Editor = EditorKind.SKS6_F)]
        public double sks_F;

        /// <summary>
        /// Range fields are looked up by the rangeVarName strings in devVars. A null range shows an
        /// empty range cell in the table.
        /// </summary>
        [Parameter(Name = "Диапазон Gм1")]
        public FloatRange nr_Gm1;
        [Parameter(Name = "Диапазон Gм2")]
        public FloatRange nr_Gm2;
        [Parameter(Name = "Диапазон Gм3")]
        public FloatRange nr_Gm3;
        [Parameter(Name = "Диапазон t1")]
        public FloatRange nr_t1;
        [Parameter(Name = "Диапазон t2")]
        public FloatRange nr_t2;
        [Parameter(Name = "Диапазон dt")]
        public FloatRange nr_dt;
        [Parameter(Name = "Диапазон t3")]
        public FloatRange nr_t3;
        [Parameter(Name = "Диапазон P1")]
        public FloatRange nr_P1;
        [Parameter(Name = "Диапазон P2")]
        public FloatRange nr_P2;
        [Parameter(Name = "Диапазон P3")]
        public FloatRange nr_P3;
        [Parameter(Name = "Диапазон V1")]
        public FloatRange nr_V1;
        [Parameter(Name = "Диапазон V2")]
        public FloatRange nr_V2;
        [Parameter(Name = "Диапазон V3")]
        public FloatRange nr_V3;
        [Parameter(Name = "Диапазон M1")]
        public FloatRange nr_M1;
        [Parameter(Name = "Диапазон M2")]
        public FloatRange nr_M2;
        [Parameter(Name = "Диапазон M3")]
        public FloatRange nr_M3;
        [Parameter(Name = "Диапазон Q")]
        public FloatRange nr_Q;
        [Parameter(Name = "Диапазон Qг")]
        public FloatRange nr_Qg;

        /// <summary>
        /// Result fields receive the measured value formatted with the range's FractionalDigits,
        /// and they are assigned through reflection by the mVar name.
        /// </summary>
        [Result(Description = "Измеренное значение Gm1")]
        public string Gm1;
        [Result(Description = "Измеренное значение Gm2")]
        public string Gm2;
        [Result(Description = "Измеренное значение Gm3")]
        public string Gm3;

        [Result(Description = "Измеренное значение t1")]
        public string t1;
        [Result(Description = "Измеренное значение t2")]
        public string t2;
        [Result(Description = "Измеренное значение dt")]
        public string dt;
        [Result(Description = "Измеренное значение t3")]
        public string t3;

        [Result(Description = "Измеренное значение P1")]
        public string P1;
        [Result(Description = "Измеренное значение P2")]
        public string P2;
        [Result(Description = "Измеренное значение P3")]
        public string P3;

        [Result(Description = "Измеренное значение V1")]
        public string V1;
        [Result(Description = "Измеренное значение V2")]
        public string V2;
        [Result(Description = "Измеренное значение V3")]
        public string V3;

        [Result(Description = "Измеренное значение M1")]
        public string M1;
        [Result(Description = "Измеренное значение M2")]
        public string M2;
        [Result(Description = "Измеренное значение M3")]
        public string M3;

        [Result(Description = "Измеренное значение Q")]
        public string Q;
        [Result(Description = "Измеренное значение Qг")]
        public string Qg;

        /// <summary>
        /// Describes one checked quantity and its table row. The name must match a Result field and
        /// rangeVarName must match a Parameter field. rowIndex equals the entry's position in
        /// devVars.
        /// </summary>
        internal class mVar
        {
            internal string name;
            /// <summary>
            /// This is an index into the archive record's values. It is null for Gm1..Gm3, whose
            /// values come from the TAG_Gm1..TAG_Gm3 tags instead.
            /// </summary>
            internal int? recordIndex;
            internal string rangeVarName;
            internal FloatRange range;
            internal int rowIndex;
            internal double value;

            public mVar(string name, int? inRecordIndex, string rangeVarName)
            {
                this.name = name;
                this.recordIndex = inRecordIndex;
                this.rangeVarName = rangeVarName;
            }
        }

        VSLabel stSks;
        VSLabel stStart;
        VSProgressBar stPulses;
        VSLabel stWaitFlags;
        ResultsTableFrame cFrame;
        VSUserControl stResults;

        /// <summary>
        /// The order of devVars sets the row order of the table. The mv_Gm fields keep direct
        /// references so the tag-read values can be assigned to those three entries.
        /// </summary>
        mVar[] devVars;
        mVar mv_Gm1, mv_Gm2, mv_Gm3;

        M4TestSet ts;

        /// <summary>
        /// TAG_KG is written "1" before waiting for the flags and is reset to "0" in the finally
        /// block.
        /// </summary>
        const ushort TAG_KG = 34;
        const ushort TAG_G1 = 1027;
        const ushort TAG_G2 = 1028;
        const ushort TAG_G3 = 1029;
        const ushort TAG_Gm1 = 1030;
        const ushort TAG_Gm2 = 1031;
        const ushort TAG_Gm3 = 1032;
        const ushort TAG_DS = 1038;

        public Calculations(TestSet Set, String Name, String Description, String[] Args)
            : base(Set, Name, Description, Args)
        {
            stSks = new VSLabel(this, 0, "Установка мер стенда СКС6", "");
            stStart = new VSLabel(this, 1, "Новый раздел", "");
            stPulses = new VSProgressBar(this, 2, "Генерация импульсов");
            stWaitFlags = new VSLabel(this, 3, "Ожидание ДС", "");
            // The frame has four columns: name, range, actual value and failure mark. These are
            // columns 0 to 3 in the SetCell calls.
            cFrame = new ResultsTableFrame(new string[] { "", "Диапазон", "Фактическое", "!" }, new int[] { 80, 100, 100, 30 }, 18);
            stResults = new VSUserControl(this, 4, null, cFrame, UserControlHeightMode.Fixed);

            // Archive indices 5 and 9 are not used. The three Gm entries have no index because
            // their values are read from tags.
            devVars = new mVar[] {
                mv_Gm1 = new mVar("Gm1", null, "nr_Gm1"),
                mv_Gm2 = new mVar("Gm2", null, "nr_Gm2"),
                mv_Gm3 = new mVar("Gm3", null, "nr_Gm3"),
                new mVar("t1", 1, "nr_t1"),
                new mVar("t2", 2, "nr_t2"),
                new mVar("dt", 3, "nr_dt"),
                new mVar("t3", 4, "nr_t3"),
                new mVar("P1", 6, "nr_P1"),
                new mVar("P2", 7, "nr_P2"),
                new mVar("P3", 8, "nr_P3"),
                new mVar("V1", 10, "nr_V1"),
                new mVar("V2", 11, "nr_V2"),
                new mVar("V3", 12, "nr_V3"),
                new mVar("M1", 13, "nr_M1"),
                new mVar("M2", 14, "nr_M2"),
                new mVar("M3", 15, "nr_M3"),
                new mVar("Q", 16, "nr_Q"),
                new mVar("Qg", 17, "nr_Qg"),
            };
        }

        protected override void InternalExecute()
        {
            ts = (M4TestSet)OwnerSet;
            cFrame.ResetVisuals();

            // These public instance fields are fetched once and reused for the result lookup at
            // the end of the method.
            FieldInfo[] testVars = GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            for (int di = 0; di < devVars.Length; di++)
            {
                mVar v = devVars[di];
                cFrame.SetCell(0, di, v.name);

                FieldInfo rangeVar = testVars.SingleOrDefault(x => x.Name == v.rangeVarName);
                // A missing range field stops the test before any device communication starts.
                if (rangeVar == null)
                    throw new Exception("внутренняя ошибка: отсутствует переменная-диапазон " + v.rangeVarName);
                v.range = (FloatRange)rangeVar.GetValue(this);
                if (v.range != null)
                    cFrame.SetCell(1, di, v.range.ToString());
                v.rowIndex = di;
            }

            // подключаемся и регулируем СКС
            ts.Connect(null);
            stSks.Active = true;
            stSks.Text = "...";
            // The stand is put into pulse-count (N) mode before R and the currents are set,
            // because the pulse counters are configured in this mode.
            ts.OpenSks();
            ts.sks6.SwitchFNMode(Sks.FNMode.N);
            ts.sks6.Set_R(sks_R);
            ts.sks6.Set_I(0, sks_I);
            ts.sks6.Set_I(1, sks_I);
            ts.sks6.Set_I(2, sks_I);
            stSks.Text = "I0..I2=" + sks_I + " мА; R =" + sks_R + " Ом; N0=" + sks_N0_count + "; N1=" + sks_N1_count;

            // задаем 0-й раздел
            stStart.Activate("...");
            // TO and DO are written on channel 0 before calculations start, which defines section
            // 0.
            TagWriteData[] tags = new TagWriteData[] {
                new TagWriteData() { channel=0, ordinal=ts.TAG_TO, value="00-00-00" }, 
                new TagWriteData() { channel=0, ordinal=ts.TAG_DO, value="31-12-13" }, 
            };
            ts.writeTags(255, tags, M4TestSet.WriteOptions.None);
            ts.ControlCalculations(255, 0, M4TestSet.CalcControlCode.Start, true);
            stStart.Text = "Выполнено";

            // измерения
            stPulses.Active = true;
            ts.sks6.Setup_N(0, sks_N0_count, sks_N0_control);
            ts.sks6.Setup_N(1, sks_N1_count, sks_N1_control);
            ts.sks6.Start_N();
            // previousN0 and previousN1 hold the readings from the prior poll. They serve both to
            // detect a counter that drops and to require a stable final reading.
            int n0 = 0, previousN0 = 0, n1 = 0, previousN1 = 0;
            do
            {
                ts.CheckCancel();
                previousN0 = n0;
                previousN1 = n1;
                Sleep(100);
                n0 = ts.sks6.Get_N(0);
                n1 = ts.sks6.Get_N(1);
                // если какой-то из счетчиков уронил значение - значит, произошло переполнение.
                // в этом случае мы берем для вычисления процентов предыдущее (до падения) значение
                int currentN0 = n0 < previousN0 ? previousN0 : n0;
                int currentN1 = n1 < previousN1 ? previousN1 : n1;
                // вычисляем прогресс по каждому из счетчиков и берем из них минимальный
                int progressN0 = (int)(100.0 * currentN0 / sks_N0_count);
                int progressN1 = (int)(100.0 * currentN1 / sks_N1_count);
                stPulses.Progress = Math.Min(progressN0, progressN1);
            }
            while (n0 != sks_N0_count || n0 != previousN0 || n1 != sks_N1_count || n1 != previousN1);
            ts.sks6.Stop_N();
            stPulses.Progress = 100;

            // закрываем раздел и ждем обнуления G1..G3
            ts.writeTag(255, 0, ts.TAG_TO, "23-59-59");
            Sleep(4000);
            while (true)
            {
                Sleep(300);
                object[] tagRead = ts.readTags(255, new int[3], new int[] { TAG_G1, TAG_G2, TAG_G3 });
                // These unboxing casts need each tag value to be a boxed float; any other type
                // throws InvalidCastException.
                float g1 = (float)tagRead[0];
                float g2 = (float)tagRead[1];
                float g3 = (float)tagRead[2];
                if (g1 == 0 && g2 == 0 && g3 == 0) break;
            }

            // делаем двухчастотные меры
            ts.sks6.SwitchFNMode(Sks.FNMode.F);
            ts.sks6.Set_F(0, sks_F);
            ts.sks6.Set_F(1, sks_F);

            // ждем появления флагов ДС
            stWaitFlags.Activate("...");
            ts.writeTag(255, 0, TAG_KG, "1");
            // The finally block writes TAG_KG back to "0" on every exit path, including
            // cancellation and read errors.
            try
            {
                // This loop polls the DS tag with no delay between reads and checks for
                // cancellation on each pass. It exits only when the flag list contains 12, 14 and
                // 16 together.
                while (true)
                {
                    ts.CheckCancel();
                    int[] flags = (int[])ts.readTag(255, 0, TAG_DS);
                    stWaitFlags.Text = flags.ArrayToString(", ");
                    if (flags.Contains(12) && flags.Contains(14) && flags.Contains(16)) break;
                }
                Sleep(2000); // после появления флагов ждем полного закрытия раздела

                // результаты 0-го раздела
                M4ArchiveRecord inRecord = ts.readArchiveRecord(255, 0, M4ArchiveId.Hour, new DateTime(2014, 1, 1, 0, 0, 0));
                if (inRecord == null)
                    throw new Exception("отсутствует архивная запись");

                // Each archive value is unboxed as a float and widened to double in mVar.value.
                foreach (mVar v in devVars)
                {
                    if (v.recordIndex != null)
                        v.value = (float)inRecord.values[(int)v.recordIndex];
                }

                // чтение меток относительного доступа
                object[] tagRead = ts.readTags(255, new int[3], new int[] { TAG_Gm1, TAG_Gm2, TAG_Gm3 });
                mv_Gm1.value = (float)tagRead[0];
                mv_Gm2.value = (float)tagRead[1];
                mv_Gm3.value = (float)tagRead[2];
            }
            finally
            {
                ts.writeTag(255, 0, TAG_KG, "0");
            }

            // показываем результаты
            stResults.Active = true;
            List<String> resultCols = new List<String>();
            foreach (mVar v in devVars)
                resultCols.Add(v.name);

            bool failed = false;
            // Every row is processed before deciding on failure, so the table shows all values and
            // all marks.
            for (int di = 0; di < devVars.Length; di++)
            {
                mVar v = devVars[di];
                bool isTestOk = false;
                try
                {
                    // находим поле результата
                    FieldInfo resultVar = testVars.SingleOrDefault(x => x.Name == v.name);
                    if (resultVar == null)
                        throw new Exception("внутренняя ошибка: отсутствует переменная-результат " + v.name);

                    // форматируем и проверяем входимость в диапазон
                    string s = v.value.ToString("0." + new string('0',v.range.FractionalDigits));
                    cFrame.SetCell(2, v.rowIndex, s);
                    resultVar.SetValue(this, s);
                    // The range check uses the unrounded double, not the formatted string.
                    isTestOk = v.range.Check(devVars[di].value);
                }
                catch (FormatException)
                {
                    isTestOk = false;
                }
                if (isTestOk == false)
                {
                    // The "!" goes in column 3, and failed makes the test throw once the grid has
                    // been refreshed.
                    cFrame.SetCell(3, v.rowIndex, "!");
                    failed = true;
                }
            }
            cFrame.RefreshGrid();
            if (failed)
                throw new ETestFailure("Выход измерений за границы диапазона");
        }
    }
}
