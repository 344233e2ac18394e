/*
 * Declares, as attributed public fields, the СКС6 measure values and a FloatRange for each
 * quantity of TV1 and TV2, with no logic beyond a constructor that hands its arguments to Test.
 * The measure fields repeat the names and editors used in Calculations. The ranges are kept
 * separately per channel, so TV1 and TV2 can be given different limits.
 */
using Galsanor.Utils;
using System;
using System.Windows.Forms;

namespace Technolog.Spt944
{
    /// <summary>
    /// The СКС-6 measures and the ranges of the values measured on TV1 and TV2.
    /// </summary>
    class Metrology : Test
    {
        /// <summary>
        /// I0 to I3 use the SKS6_I editor, R uses SKS6_R, and F0 and F1 use SKS6_F. All seven are
        /// doubles that start at 0.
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

        /// <summary>
        /// The TV1 ranges cover G1 to G3, t1, t2, dt, t3 and P1 to P3, ten in all. Unlike
        /// Calculations, there are no V, M or Q ranges here.
        /// </summary>
        [Parameter(Name = "Диапазон TV1_G1")]
        public FloatRange nr_TV1_G1;

        [Parameter(Name = "Диапазон TV1_G2")]
        public FloatRange nr_TV1_G2;

        [Parameter(Name = "Диапазон TV1_G3")]
        public FloatRange nr_TV1_G3;

        [Parameter(Name = "Диапазон TV1_t1")]
        public FloatRange nr_TV1_t1;

        [Parameter(Name = "Диапазон TV1_t2")]
        public FloatRange nr_TV1_t2;

        [Parameter(Name = "Диапазон TV1_dt")]
        public FloatRange nr_TV1_dt;

        [Parameter(Name = "Диапазон TV1_t3")]
        public FloatRange nr_TV1_t3;

        [Parameter(Name = "Диапазон TV1_P1")]
        public FloatRange nr_TV1_P1;

        [Parameter(Name = "Диапазон TV1_P2")]
        public FloatRange nr_TV1_P2;

        [Parameter(Name = "Диапазон TV1_P3")]
        public FloatRange nr_TV1_P3;


        /// <summary>
        /// The TV2 ranges list the same ten quantities in the same order as TV1.
        /// </summary>
        [Parameter(Name = "Диапазон TV2_G1")]
        public FloatRange nr_TV2_G1;

        [Parameter(Name = "Диапазон TV2_G2")]
        public FloatRange nr_TV2_G2;

        [Parameter(Name = "Диапазон TV2_G3")]
        public FloatRange nr_TV2_G3;

        [Parameter(Name = "Диапазон TV2_t1")]
        public FloatRange nr_TV2_t1;

        [Parameter(Name = "Диапазон TV2_t2")]
        public FloatRange nr_TV2_t2;

        [Parameter(Name = "Диапазон TV2_dt")]
        public FloatRange nr_TV2_dt;

        [Parameter(Name = "Диапазон TV2_t3")]
        public FloatRange nr_TV2_t3;

        [Parameter(Name = "Диапазон TV2_P1")]
        public FloatRange nr_TV2_P1;

        [Parameter(Name = "Диапазон TV2_P2")]
        public FloatRange nr_TV2_P2;

        [Parameter(Name = "Диапазон TV2_P3")]
        public FloatRange nr_TV2_P3;

        /// <summary>
        /// The arguments pass unchanged to Test, and no field is set here.
        /// </summary>
        public Metrology(TestSet Set, String Name, String Description, String[] Args) :
            base(Set, Name, Description, Args)
        {
        }
    }
}
