using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Globalization;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;
using System.Xml.Serialization;
using Galsanor;
using Galsanor.WinUtils;
using FT_HANDLE = System.UInt32;
using Technolog.SP6T;

namespace Technolog.Spg761_3
{
    #region Измерения

    /// <summary>
    /// Измерения
    /// </summary>
    class Measurements : Test
    {
        SP6T.Spt6ResultsFrame MyFrame;
        /// <summary>
        /// Stage indicators shown to the operator, in order: stand setup, waiting, and the results
        /// table.
        /// </summary>
        VSLabel stSks;
        VSProgressBar stWait;
        VSUserControl stResults;

        #region Параметры теста
        /// <summary>
        /// Сопротивление магазина R [Ом]
        /// </summary>
        [Parameter(Description="СКС6 мера R", Editor=EditorKind.SKS6_R)]
        public double sks_R;

        /// <summary>
        /// Ток I0..I3 [мА]
        /// </summary>
        [Parameter(Description="СКС6 мера I0..I3", Editor=EditorKind.SKS6_I)]
        public double sks_I;
        
        /// <summary>
        /// Частота F0, F1 [Гц]
        /// </summary>
        [Parameter(Description="СКС6 меры F0, F1", Editor=EditorKind.SKS6_F)]
        public double sks_F;

        /// <summary>
        /// Диапазон Tт1,4,7,10
        /// </summary>
        [Parameter(Description="Диапазон Tт1,4,7,10")]
        public FloatRange nr_Tt1;

        /// <summary>
        /// Диапазон Tт2,5,8,11
        /// </summary>
        [Parameter(Description="Диапазон Tт2,5,8,11")]
        public FloatRange nr_Tt2;

        /// <summary>
        /// Диапазон Tт3,6,9,12
        /// </summary>
        [Parameter(Description="Диапазон Tт3,6,9,12")]
        public FloatRange nr_Tt3;

        /// <summary>
        /// Диапазон ΔPт1,7
        /// </summary>
        [Parameter(Description="Диапазон ΔPт1,7")]
        public FloatRange nr_dP;

        /// <summary>
        /// Диапазон Pт1-12
        /// </summary>
        [Parameter(Description="Диапазон Pт1-12")]
        public FloatRange nr_P;

        /// <summary>
        /// Диапазон φт1-12
        /// </summary>
        [Parameter(Description="Диапазон φт1-12")]
        public FloatRange nr_Phi;

        /// <summary>
        /// Диапазон ρт1,7
        /// </summary>
        [Parameter(Description="Диапазон ρт1,7")]
        public FloatRange nr_Rhot1;

        /// <summary>
        /// Диапазон ρт2-6,8-12
        /// </summary>
        [Parameter(Description="Диапазон ρт2-6,8-12")]
        public FloatRange nr_Rhot2;

        /// <summary>
        /// Диапазон hгт3-6,9-12
        /// </summary>
        [Parameter(Description="Диапазон hгт3-6,9-12")]
        public FloatRange nr_hg;

        /// <summary>
        /// Диапазон Qот2,8
        /// </summary>
        [Parameter(Description="Диапазон Qот2,8")]
        public FloatRange nr_Qt2;

        /// <summary>
        /// Диапазон Qот3,5,9,11
        /// </summary>
        [Parameter(Description="Диапазон Qот3,5,9,11")]
        public FloatRange nr_Qt3;

        /// <summary>
        /// Диапазон gт4,6,10,12
        /// </summary>
        [Parameter(Description="Диапазон gт4,6,10,12")]
        public FloatRange nr_g;

        /// <summary>
        /// Диапазон Tнв
        /// </summary>
        [Parameter(Description="Диапазон Tнв")]
        public FloatRange nr_Tnv;

        /// <summary>
        /// Диапазон Pб
        /// </summary>
        [Parameter(Description="Диапазон Pб")]
        public FloatRange nr_Pb;

        #endregion

        #region Результаты теста
        /// <summary>
        /// Измеренное Tт1 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт1")]
        public string Tt1;

        /// <summary>
        /// Измеренное Tт2 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт2")]
        public string Tt2;

        /// <summary>
        /// Измеренное Tт3 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт3")]
        public string Tt3;

        /// <summary>
        /// Измеренное Tт4 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт4")]
        public string Tt4;

        /// <summary>
        /// Измеренное Tт5 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт5")]
        public string Tt5;

        /// <summary>
        /// Измеренное Tт6 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт6")]
        public string Tt6;

        /// <summary>
        /// Измеренное Tт7 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт7")]
        public string Tt7;

        /// <summary>
        /// Измеренное Tт8 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт8")]
        public string Tt8;

        /// <summary>
        /// Измеренное Tт9 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт9")]
        public string Tt9;

        /// <summary>
        /// Измеренное Tт10 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт10")]
        public string Tt10;

        /// <summary>
        /// Измеренное Tт11 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт11")]
        public string Tt11;

        /// <summary>
        /// Измеренное Tт12 [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tт12")]
        public string Tt12;

        /// <summary>
        /// Измеренное Tнв [°C]
        /// </summary>
        [Result(Description = "Измеренное значение Tнв")]
        public string Tnv;

        /// <summary>
        /// Измеренное Pб [кПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pб")]
        public string Pb;

        /// <summary>
        /// Измеренное dPт1 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение dPт1")]
        public string dPt1;

        /// <summary>
        /// Измеренное dPт7 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение dPт7")]
        public string dPt7;

        /// <summary>
        /// Измеренное Pт1 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт1")]
        public string Pt1;

        /// <summary>
        /// Измеренное Pт2 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт2")]
        public string Pt2;

        /// <summary>
        /// Измеренное Pт3 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт3")]
        public string Pt3;

        /// <summary>
        /// Измеренное Pт4 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт4")]
        public string Pt4;

        /// <summary>
        /// Измеренное Pт5 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт5")]
        public string Pt5;

        /// <summary>
        /// Измеренное Pт6 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт6")]
        public string Pt6;

        /// <summary>
        /// Измеренное Pт7 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт7")]
        public string Pt7;

        /// <summary>
        /// Измеренное Pт8 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт8")]
        public string Pt8;

        /// <summary>
        /// Измеренное Pт9 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт9")]
        public string Pt9;

        /// <summary>
        /// Измеренное Pт10 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт10")]
        public string Pt10;

        /// <summary>
        /// Измеренное Pт11 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт11")]
        public string Pt11;

        /// <summary>
        /// Измеренное Pт12 [МПа]
        /// </summary>
        [Result(Description = "Измеренное значение Pт12")]
        public string Pt12;

        /// <summary>
        /// Измеренное φт1 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт1")]
        public string ft1;

        /// <summary>
        /// Измеренное φт2 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт2")]
        public string ft2;

        /// <summary>
        /// Измеренное φт3 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт3")]
        public string ft3;

        /// <summary>
        /// Измеренное φт4 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт4")]
        public string ft4;

        /// <summary>
        /// Измеренное φт5 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт5")]
        public string ft5;

        /// <summary>
        /// Измеренное φт6 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт6")]
        public string ft6;

        /// <summary>
        /// Измеренное φт7 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт7")]
        public string ft7;

        /// <summary>
        /// Измеренное φт8 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт8")]
        public string ft8;

        /// <summary>
        /// Измеренное φт9 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт9")]
        public string ft9;

        /// <summary>
        /// Измеренное φт10 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт10")]
        public string ft10;

        /// <summary>
        /// Измеренное φт11 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт11")]
        public string ft11;

        /// <summary>
        /// Измеренное φт12 [Дж/кг]
        /// </summary>
        [Result(Description = "Измеренное значение φт12")]
        public string ft12;

        /// <summary>
        /// Измеренное ρт1 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт1")]
        public string rt1;

        /// <summary>
        /// Измеренное ρт2 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт2")]
        public string rt2;

        /// <summary>
        /// Измеренное ρт3 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт3")]
        public string rt3;

        /// <summary>
        /// Измеренное ρт4 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт4")]
        public string rt4;

        /// <summary>
        /// Измеренное ρт5 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт5")]
        public string rt5;

        /// <summary>
        /// Измеренное ρт6 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт6")]
        public string rt6;

        /// <summary>
        /// Измеренное ρт7 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт7")]
        public string rt7;

        /// <summary>
        /// Измеренное ρт8 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт8")]
        public string rt8;

        /// <summary>
        /// Измеренное ρт9 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт9")]
        public string rt9;

        /// <summary>
        /// Измеренное ρт10 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт10")]
        public string rt10;

        /// <summary>
        /// Измеренное ρт11 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт11")]
        public string rt11;

        /// <summary>
        /// Измеренное ρт12 [кг/м3]
        /// </summary>
        [Result(Description = "Измеренное значение ρт12")]
        public string rt12;

        /// <summary>
        /// Измеренное hгт3 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт3")]
        public string hgt3;

        /// <summary>
        /// Измеренное hгт4 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт4")]
        public string hgt4;

        /// <summary>
        /// Измеренное hгт5 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт5")]
        public string hgt5;

        /// <summary>
        /// Измеренное hгт6 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт6")]
        public string hgt6;

        /// <summary>
        /// Измеренное hгт9 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт9")]
        public string hgt9;

        /// <summary>
        /// Измеренное hгт10 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт10")]
        public string hgt10;

        /// <summary>
        /// Измеренное hгт11 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт11")]
        public string hgt11;

        /// <summary>
        /// Измеренное hгт12 [мм]
        /// </summary>
        [Result(Description = "Измеренное значение hгт12")]
        public string hgt12;

        /// <summary>
        /// Измеренное Qот2 [Гкал/ч]
        /// </summary>
        [Result(Description = "Измеренное значение Qот2")]
        public string Qot2;

        /// <summary>
        /// Измеренное Qот3 [Гкал/ч]
        /// </summary>
        [Result(Description = "Измеренное значение Qот3")]
        public string Qot3;

        /// <summary>
        /// Измеренное Qот5 [Гкал/ч]
        /// </summary>
        [Result(Description = "Измеренное значение Qот5")]
        public string Qot5;

        /// <summary>
        /// Измеренное Qот8 [Гкал/ч]
        /// </summary>
        [Result(Description = "Измеренное значение Qот8")]
        public string Qot8;

        /// <summary>
        /// Измеренное Qот9 [Гкал/ч]
        /// </summary>
        [Result(Description = "Измеренное значение Qот9")]
        public string Qot9;

        /// <summary>
        /// Измеренное Qот11 [Гкал/ч]
        /// </summary>
        [Result(Description = "Измеренное значение Qот11")]
        public string Qot11;

        /// <summary>
        /// Измеренное gт4 [кг/ч]
        /// </summary>
        [Result(Description = "Измеренное значение gт4")]
        public string gt4;

        /// <summary>
        /// Измеренное gт6 [кг/ч]
        /// </summary>
        [Result(Description = "Измеренное значение gт6")]
        public string gt6;

        /// <summary>
        /// Измеренное gт10 [кг/ч]
        /// </summary>
        [Result(Description = "Измеренное значение gт10")]
        public string gt10;

        /// <summary>
        /// Измеренное gт12 [кг/ч]
        /// </summary>
        [Result(Description = "Измеренное значение gт12")]
        public string gt12;
        #endregion


        #region Данные

        /// <summary>
        /// Тэг и заголовок переменной
        /// </summary>
        internal class mVar
        {
            /// <summary>
            /// Тэг
            /// </summary>
            internal string tag;
            
            /// <summary>
            /// Заголовок
            /// </summary>
            internal string caption;

            /// <summary>
            /// Имя переменной-диапазона
            /// </summary>
            internal string rangeVarName;

            /// <summary>
            /// Диапазон
            /// </summary>
            internal FloatRange range;

            /// <summary>
            /// Строка.
            /// </summary>
            internal int rowIndex;

            /// <summary>
            /// Значение
            /// </summary>
            internal double value;

            /// <summary>
            /// Конструктор
            /// </summary>
            /// <param name="tag"></param>
            /// <param name="caption"></param>
            /// <param name="rangeVarName"></param>
            public mVar(string tag, string caption, string rangeVarName)
            {
                this.tag = tag;
                this.caption = caption;
                this.rangeVarName = rangeVarName;
            }
        }

        

        /// <summary>
        /// Переменные: тэг - заголовок - диапазон
        /// </summary>
        mVar[]
            devVars;

        /// <summary>
        /// Тестовый набор
        /// </summary>
        SPBusTestSet ts;
        #endregion

        #region Деталии выполнения теста

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="Set">Набор тестов</param>
        /// <param name="Name">Имя теста</param>
        /// <param name="Description">Описание теста</param>
        /// <param name="Args">Параметры теста</param>
        public Measurements(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args)
        {
            stSks = new VSLabel(this, STAGE_SKS, "Установка мер стенда СКС6");
            stWait = new VSProgressBar(this, STAGE_WAIT, "Ожидание результатов измерений");
            devVars = spg761_34_vars;
            // The table is sized to the number of device variables, one row per variable. The
            // columns are tag, caption, range, value and failure mark.
            MyFrame = new Technolog.SP6T.Spt6ResultsFrame(devVars.Length);
            stResults = new VSUserControl(this, STAGE_RES, "Результаты измерений", MyFrame, UserControlHeightMode.Fixed);
        }
        const int STAGE_SKS = 0;
        const int STAGE_WAIT = 1;
        const int STAGE_RES = 2;

        /// <summary>
        /// Переменные, измеряемые прибором
        /// </summary>
        mVar[] spg761_34_vars = new mVar[]
            {
            new mVar("156т01", "T т1", "nr_Tt1"),
            new mVar("156т02", "T т2", "nr_Tt2"),
            new mVar("156т03", "T т3", "nr_Tt3"),
            new mVar("156т04", "T т4", "nr_Tt1"),
            new mVar("156т05", "T т5", "nr_Tt2"),
            new mVar("156т06", "T т6", "nr_Tt3"),
            new mVar("156т07", "T т7", "nr_Tt1"),
            new mVar("156т08", "T т8", "nr_Tt2"),
            new mVar("156т09", "T т9", "nr_Tt3"),
            new mVar("156т10", "T т10", "nr_Tt1"),
            new mVar("156т11", "T т11", "nr_Tt2"),
            new mVar("156т12", "T т12", "nr_Tt3"),
            new mVar("063", "Tнв", "nr_Tnv"),
            new mVar("064", "Pб", "nr_Pb"),
            new mVar("150т01", "ΔP т1", "nr_dP"),
            new mVar("150т07", "ΔP т7", "nr_dP"),
            new mVar("154т01", "P т1", "nr_P"),
            new mVar("154т02", "P т2", "nr_P"),
            new mVar("154т03", "P т3", "nr_P"),
            new mVar("154т04", "P т4", "nr_P"),
            new mVar("154т05", "P т5", "nr_P"),
            new mVar("154т06", "P т6", "nr_P"),
            new mVar("154т07", "P т7", "nr_P"),
            new mVar("154т08", "P т8", "nr_P"),
            new mVar("154т09", "P т9", "nr_P"),
            new mVar("154т10", "P т10", "nr_P"),
            new mVar("154т11", "P т11", "nr_P"),
            new mVar("154т12", "P т12", "nr_P"),
            new mVar("165т01", "φ т1", "nr_Phi"),
            new mVar("165т02", "φ т2", "nr_Phi"),
            new mVar("165т03", "φ т3", "nr_Phi"),
            new mVar("165т04", "φ т4", "nr_Phi"),
            new mVar("165т05", "φ т5", "nr_Phi"),
            new mVar("165т06", "φ т6", "nr_Phi"),
            new mVar("165т07", "φ т7", "nr_Phi"),
            new mVar("165т08", "φ т8", "nr_Phi"),
            new mVar("165т09", "φ т9", "nr_Phi"),
            new mVar("165т10", "φ т10", "nr_Phi"),
            new mVar("165т11", "φ т11", "nr_Phi"),
            new mVar("165т12", "φ т12", "nr_Phi"),
            new mVar("167т01", "ρ т1", "nr_Rhot1"),
            new mVar("167т02", "ρ т2", "nr_Rhot2"),
            new mVar("167т03", "ρ т3", "nr_Rhot2"),
            new mVar("167т04", "ρ т4", "nr_Rhot2"),
            new mVar("167т05", "ρ т5", "nr_Rhot2"),
            new mVar("167т06", "ρ т6", "nr_Rhot2"),
            new mVar("167т07", "ρ т7", "nr_Rhot1"),
            new mVar("167т08", "ρ т8", "nr_Rhot2"),
            new mVar("167т09", "ρ т9", "nr_Rhot2"),
            new mVar("167т10", "ρ т10", "nr_Rhot2"),
            new mVar("167т11", "ρ т11", "nr_Rhot2"),
            new mVar("167т12", "ρ т12", "nr_Rhot2"),
            new mVar("166т03", "hг т3", "nr_hg"),
            new mVar("166т04", "hг т4", "nr_hg"),
            new mVar("166т05", "hг т5", "nr_hg"),
            new mVar("166т06", "hг т6", "nr_hg"),
            new mVar("166т09", "hг т9", "nr_hg"),
            new mVar("166т10", "hг т10", "nr_hg"),
            new mVar("166т11", "hг т11", "nr_hg"),
            new mVar("166т12", "hг т12", "nr_hg"),
            new mVar("171т02", "Qо т2", "nr_Qt2"),
            new mVar("171т08", "Qо т8", "nr_Qt2"),
            new mVar("171т03", "Qо т3", "nr_Qt3"),
            new mVar("171т05", "Qо т5", "nr_Qt3"),
            new mVar("171т09", "Qо т9", "nr_Qt3"),
            new mVar("171т11", "Qо т11", "nr_Qt3"),
            new mVar("171т04", "g т4", "nr_g"),
            new mVar("171т06", "g т6", "nr_g"),
            new mVar("171т10", "g т10", "nr_g"),
            new mVar("171т12", "g т12", "nr_g"),
            };                        

        /// <summary>
        /// Maps caption prefixes, with spaces removed, to the names of the result fields. Adding a
        /// new measured variable needs a matching key here and a public string field named prefix
        /// plus channel number.
        /// </summary>
        Dictionary<string, string>
            resTransDict = new Dictionary<string, string>()
            {
                {"Tт","Tt"},{"Tнв","Tnv"},{"Pб","Pb"},{"ΔPт","dPt"},{"Pт","Pt"},{"φт","ft"},{"ρт","rt"},{"hгт","hgt"},{"Qот","Qot"},{"gт","gt"}
            };


        /// <summary>
        /// Основное тело теста
        /// </summary>
        protected override void InternalExecute()
        {
            // Признак работы без опроса прибора
            bool noprobe = false;
            // Набор АЦПУ и СКС
            ts = OwnerSet as SPBusTestSet;
            // Сброс переменных таблицы
            MyFrame.ResetVisuals();

            #region Инициализация тэгов и имен диапазонов
            // Заполняем переменные-диапазоны
            FieldInfo[] fields = this.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
            for (int i = 0; i < devVars.Length; i++)
            {
                mVar v = devVars[i];
                MyFrame.SetCell(0, i, v.tag);
                MyFrame.SetCell(1, i, v.caption);

                // Range fields are found by name through reflection, so the name stored in each
                // mVar must match a public instance field exactly.
                FieldInfo fdiap = fields.SingleOrDefault(x => x.Name == v.rangeVarName);
                if (fdiap == null)
                    throw new Exception("внутренняя ошибка: отсутствует переменная-диапазон " + v.rangeVarName);
                // A range field left unset yields null. In that case the range column stays empty
                // and the variable is skipped at read time.
                v.range = (FloatRange)fdiap.GetValue(this);
                if (v.range != null)
                    MyFrame.SetCell(2, i, v.range.ToString());
                // The row index is stored because the read loop works on a filtered array whose
                // positions no longer match the table rows.
                v.rowIndex = i;
            }
            #endregion

            #region Установка мер контрольного стенда СКС6
            ts.Connect();
            stSks.Active = true;
            // The device is switched to Verify database mode before the stand is set, so that the
            // measurements are taken in that mode.
            ts.SwitchDbMode(Spt6DbMode.Verify, DBModeSwitchOptions.None);
            stSks.Text = "...";
            // Подключаем стенд СКС-6
            ts.OpenSks();
            #region Установка мер стенда СКС-6


            // All four current outputs share one value, and both frequency outputs share another.
            // The frequency/counter mode switch comes after the values are set.
            ts.sks6.Set_R(sks_R);
            ts.sks6.Set_I(0, sks_I);
            ts.sks6.Set_I(1, sks_I);
            ts.sks6.Set_I(2, sks_I);
            ts.sks6.Set_I(3, sks_I);
            ts.sks6.Set_F(0, sks_F);
            ts.sks6.Set_F(1, sks_F);
            ts.sks6.SwitchFNMode(Sks.FNMode.F);
            #endregion
            stSks.Text = "I=" + sks_I.ToString() + " мА; R=" + sks_R.ToString() + " Ом; F=" + sks_F.ToString() + " Гц";
            #endregion

            #region Выдержка
            stWait.Active = true;
            // The wait is 18 steps of one second each, about 18 s in total, so the device can
            // settle on the new stand values before reading. Progress runs from 5 to 100 percent,
            // for example step 9 gives (9*100)/18 = 50.
            for (int i = 0; i < 18; i++) { stWait.Progress = ((i + 1) * 100) / 18; Sleep(1000); }
            #endregion

            #region Считывание параметров
            stResults.Active = true;

            // К считыванию допускаются тэги, для которых заданы диапазоны
            mVar[] rangedVars = devVars.Where(x => x.range != null).ToArray();
            List<string> tagNames = new List<string>();
            foreach (mVar mv in rangedVars)
                tagNames.Add(mv.tag);

            // Значения считанных тэгов
            string[] tagValues = new string[tagNames.Count];
            
                // tagValues is indexed in parallel with rangedVars below, so ReadTags must return
                // one string per requested tag, in the same order.
                if (noprobe == false)
                    tagValues = ts.ReadTags(tagNames.ToArray());

            // Признак ошибкт измерения
            bool fail = false;

            // Преобразование результатов
            for (int i = 0; i < rangedVars.Length; i++)
            {
                mVar t = rangedVars[i];
                bool tfail = false;
                try
                {
                    // An empty reply is replaced with visible text, so the operator sees that the
                    // device returned nothing rather than a blank cell.
                    if (String.IsNullOrEmpty(tagValues[i]))
                        tagValues[i] = "[пустая строка]";
                    MyFrame.SetCell(3, t.rowIndex, tagValues[i]);
                    // The device value is parsed with the invariant culture, so it must use a dot
                    // as the decimal separator. The placeholder text set above for an empty reply
                    // cannot be parsed, so it ends up in the FormatException path and that row is
                    // marked failed.
                    double d = Convert.ToDouble(tagValues[i], CultureInfo.InvariantCulture);
                    rangedVars[i].value = d;

                    // Запись результата в переменые теста:
                    string to = t.caption.Replace(" ", "");
                    // The caption with its spaces removed is split into a parameter prefix and a
                    // trailing channel number. For example, "ΔP т7" becomes "ΔPт7", the prefix is
                    // "ΔPт" and the number is "7". That gives the result field "dPt7". A caption
                    // with no digits leaves an empty number, so the field name is just the mapped
                    // prefix, as with "Tнв" giving "Tnv".
                    string topar = to.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
                    string tosens = to.Substring(topar.Length, to.Length - topar.Length);
                    string resultVarName = resTransDict[topar] + tosens;
                    FieldInfo fres = fields.SingleOrDefault(x => x.Name == resultVarName);
                    if (fres == null)
                        throw new Exception("внутренняя ошибка: отсутствует переменная-результат " + resultVarName);

                    // The displayed and stored text is rounded to the range's FractionalDigits.
                    // For example, with 2 digits the format is "0.00", so 12.345 is shown as
                    // "12.35". The range check below still uses the unrounded value d.
                    string val = t.value.ToString("0." + (new string('0', t.range.FractionalDigits)));
                    MyFrame.SetCell(3, t.rowIndex, val);
                    fres.SetValue(this, val);

                    tfail = !t.range.Check(d);
                }
                catch (FormatException) { tfail = true; }
                if (tfail)
                {
                    MyFrame.SetCell(4, t.rowIndex, "!");
                    fail = true;
                }
            }
            MyFrame.RefreshGrid();

            // The test fails only after every row has been shown and stored, so one bad channel
            // does not hide the others.
            if (fail)
            {
                if (noprobe == false)
                    throw new ETestFailure("Выход измерений за границы диапазона");
            }
            #endregion
        }
        #endregion

    }
    #endregion
}
