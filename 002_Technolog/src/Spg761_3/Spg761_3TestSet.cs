using System;
using System.Drawing.Design;
using System.IO.Ports;
using System.Windows.Forms;
using System.Xml.Serialization;
using FT_HANDLE = System.UInt32;
using Galsanor;
using Galsanor.WinUtils;
using Technolog.SP6T;

namespace Technolog.Spg761_3
{
    /// <summary>
    /// Тестовый набор СПГ761.3
    /// </summary>
    class Spg761_3TestSet : SPBusTestSet
    {

        /// <summary>
        /// Имя целевого прибора
        /// </summary>
        public const string TargetName = "СПГ761.3";

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="ProfileFilename">Профиль проверки</param>
        public Spg761_3TestSet(string ProfileFilename)
            : base(ProfileFilename)
        {
        }


        /// <summary>
        /// Имя целевого устройства тестирования
        /// </summary>
        public override string TargetDeviceName
        {
            get { return TargetName; }
        }

        /// <summary>
        /// Поддерживаемые режимы БД
        /// </summary>
        public override Spt6DbMode[] supportedDbModes
        {
            get
            {
                return new Spt6DbMode[] { Spt6DbMode.General, Spt6DbMode.Verify, Spt6DbMode.Tune };
            }
        }

        /// <summary>
        /// Режим БД для выполнения общих тестов
        /// </summary>
        public override Spt6DbMode genericTestsDbMode
        {
            get
            {
                // General tests run in Tune mode, while measurements run in Verify mode.
                return Spt6DbMode.Tune;
            }
        }

        /// <summary>
        /// Режим БД для выполнения измерений
        /// </summary>
        public override Spt6DbMode measurementsDbMode
        {
            get
            {
                return Spt6DbMode.Verify;
            }
        }

        /// <summary>
        /// Установка связи с прибором
        /// </summary>
        internal override void Connect()
        {
            // The base connection is made first, because the identification string checked below
            // is only available after it.
            base.Connect();
            //Проверка соответсвия исполнения
            string prefix761_3 = "761.3v";
            // Both the 761.3 and 761.4 identification prefixes are accepted for this profile. Any
            // other connected device stops the test set.
            string prefix761_4 = "761.4v";
            if (!this.DevIdent.StartsWith(prefix761_3) && !this.DevIdent.StartsWith(prefix761_4))
                throw new Exception("тип подключенного прибора не соответствует профилю");

        }

        /// <summary>
        /// Operator instructions for the clock test. The second message restores the connectors
        /// that the first message changed.
        /// </summary>
        public override void GetClockTestMessages(out string msgAtTestStart, out string msgAtTestEnd)
        {            
                msgAtTestStart = "1. Соедините коннектор К196 с коннектором К164(X4 СКС6);" + Environment.NewLine +
                                "2. Выберите пункт меню 'Прибор' -> 'Тест' -> 'Часы' и нажмите 'Стрелка вниз'";
                msgAtTestEnd = "1.Для выхода из теста нажмите клавишу МЕНЮ;" + Environment.NewLine +
                                "2.Соедините коннекторы К196 - К258, К254 - К164.";              
        }

        /// <summary>
        /// Имя джампера калибровки на печатной плате ПЛАТФОРМЫ
        /// </summary>
        public override string CalibrationJumperName { get { return "X23"; } }
    }
}
