/*
 * Holds the inputs and outputs of a calculation test as public fields marked with Parameter or
 * Result attributes, with no logic beyond handing its constructor arguments to Test. Parameters
 * are doubles for pulse counts, control values and СКС6 measures, plus FloatRange values for the
 * nominal ranges. Results are Single values, one block for TV1 and a matching block for TV2. Each
 * attribute's Name is the caption, and Editor picks a dedicated editor for the measure values.
 */
using Galsanor.Utils;
using System;
using System.Windows.Forms;

namespace Technolog.Spt944
{
    class Calculations : Test
    {
        /// <summary>
        /// N0 and N1 each have a count and a control value. No initial values are set here, so
        /// these doubles start at 0 until they are filled in.
        /// </summary>
        [Parameter(Name = "СКС6 число импульсов N0")]
        public double sks_N0_count;

        [Parameter(Name = "СКС6 число импульсов N1")]
        public double sks_N1_count;

        [Parameter(Name = "СКС6 параметры N0")]
        public double sks_N0_control;

        [Parameter(Name = "СКС6 параметры N1")]
        public double sks_N1_control;

        /// <summary>
        /// The four measures I0 to I3 share the SKS6_I editor, while R, F0 and F1 below use SKS6_R
        /// and SKS6_F. Metrology declares the same names with the same editors.
        /// </summary>
        [Parameter(Name = "СКС6 мера I0", Editor = EditorKind.SKS6_I)]
        public double sks_I0;

        [Parameter(Name = "СКС6 мера I1", Editor = EditorKind.SKS6_I)]
        public double sks_I1;

        [Parameter(Name = "СКС6 мера I2", Editor = EditorKind.SKS6_I)]
        public double sks_I2;

        [Parameter(Name = "СКС6 мера I3", Editor = EditorKind.SKS6_I)]
        public double sks_I3;

        [Parameter(Name = "СКС6 мера R", Editor = EditorKind.SKS6_R)]
        public double sks_R;

        [Parameter(Name = "СКС6 мера F0", Editor = EditorKind.SKS6_F)]
        public double sks_F0;

        [Parameter(Name = "СКС6 мера F1", Editor = EditorKind.SKS6_F)]
        public double sks_F1;

        /* Номинальные значения */

        [Parameter(Name = "Диапазон Gm1")]
        public FloatRange nr_Gm1;

        /// <summary>
        /// There is one FloatRange per quantity. The Gm1 range is declared just above this one, and
        /// the order Gm, t, dt, P, V, M, Q, Qg is repeated in both result blocks below.
        /// </summary>
        [Parameter(Name = "Диапазон Gm2")]
        public FloatRange nr_Gm2;

        [Parameter(Name = "Диапазон Gm3")]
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

        /* Результаты расчётов */

        [Result(Name = "Диапазон Qг")]
        public Single TV1_Gм1;

        /// <summary>
        /// TV1 results: one Single per nominal range above, in the same order from Gm1 to Qg.
        /// </summary>
        [Result(Name = "ТВ1_Gм1")]
        public Single TV1_Gm1;

        [Result(Name = "ТВ1_Gм2")]
        public Single TV1_Gm2;

        [Result(Name = "ТВ1_Gм3")]
        public Single TV1_Gm3;

        [Result(Name = "ТВ1_t1")]
        public Single TV1_t1;

        [Result(Name = "ТВ1_t2")]
        public Single TV1_t2;

        [Result(Name = "ТВ1_dt")]
        public Single TV1_dt;

        [Result(Name = "ТВ1_t3")]
        public Single TV1_t3;

        [Result(Name = "ТВ1_P1")]
        public Single TV1_P1;

        [Result(Name = "ТВ1_P2")]
        public Single TV1_P2;

        [Result(Name = "ТВ1_P3")]
        public Single TV1_P3;

        [Result(Name = "ТВ1_V1")]
        public Single TV1_V1;

        [Result(Name = "ТВ1_V2")]
        public Single TV1_V2;

        [Result(Name = "ТВ1_V3")]
        public Single TV1_V3;

        [Result(Name = "ТВ1_M1")]
        public Single TV1_M1;

        [Result(Name = "ТВ1_M2")]
        public Single TV1_M2;

        [Result(Name = "ТВ1_M3")]
        public Single TV1_M3;

        [Result(Name = "ТВ1_Q")]
        public Single TV1_Q;

        [Result(Name = "ТВ1_Qг")]
        public Single TV1_Qg;

        /// <summary>
        /// TV2 results repeat the TV1 list field for field.
        /// </summary>
        [Result(Name = "ТВ2_Gм1")]
        public Single TV2_Gm1;

        [Result(Name = "ТВ2_Gм2")]
        public Single TV2_Gm2;

        [Result(Name = "ТВ2_Gм3")]
        public Single TV2_Gm3;

        [Result(Name = "ТВ2_t1")]
        public Single TV2_t1;

        [Result(Name = "ТВ2_t2")]
        public Single TV2_t2;

        [Result(Name = "ТВ2_dt")]
        public Single TV2_dt;

        [Result(Name = "ТВ2_t3")]
        public Single TV2_t3;

        [Result(Name = "ТВ2_P1")]
        public Single TV2_P1;

        [Result(Name = "ТВ2_P2")]
        public Single TV2_P2;

        [Result(Name = "ТВ2_P3")]
        public Single TV2_P3;

        [Result(Name = "ТВ2_V1")]
        public Single TV2_V1;

        [Result(Name = "ТВ2_V2")]
        public Single TV2_V2;

        [Result(Name = "ТВ2_V3")]
        public Single TV2_V3;

        [Result(Name = "ТВ2_M1")]
        public Single TV2_M1;

        [Result(Name = "ТВ2_M2")]
        public Single TV2_M2;

        [Result(Name = "ТВ2_M3")]
        public Single TV2_M3;

        [Result(Name = "ТВ2_Q")]
        public Single TV2_Q;

        [Result(Name = "ТВ2_Qг")]
        public Single TV2_Qg;

        /// <summary>
        /// All four arguments go unchanged to Test. No fields are set here, so every double and
        /// Single starts at 0.
        /// </summary>
        public Calculations(TestSet Set, String Name, String Description, String[] Args) :
            base(Set, Name, Description, Args)
        {
        }
    }
}
