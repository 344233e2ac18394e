/*
 * Sets up the shared SP-bus test set for the СПТ963: it names the target device and allows the
 * General, Verify and Tune database modes. Generic tests use Tune and measurements use Verify. The
 * set rejects a connected device of another type and supplies the clock-test operator instructions
 * and the calibration jumper name.
 */
using System;
using System.Windows.Forms;
using Galsanor.WinUtils;
using Technolog.SP6T;

namespace Technolog.Spt963
{
    class Spt963TestSet : SPBusTestSet
    {
        public const string TargetName = "СПТ963";
        public Spt963TestSet(string ProfileFilename) : base(ProfileFilename) { }

        public override string TargetDeviceName { get { return TargetName; } }

        public override Spt6DbMode[] supportedDbModes { get { return new Spt6DbMode[] { Spt6DbMode.General, Spt6DbMode.Verify, Spt6DbMode.Tune }; } }
        public override Spt6DbMode genericTestsDbMode { get { return Spt6DbMode.Tune; } }
        public override Spt6DbMode measurementsDbMode { get { return Spt6DbMode.Verify; } }


        internal override void Connect()
        {
            base.Connect();
            // The identifier is checked after base.Connect; one not starting with "963v" means the
            // device does not match this profile.
            if (!DevIdent.StartsWith("963v"))
                throw new Exception("тип подключенного прибора не соответствует профилю");
        }

        /// <summary>
        /// Text shown to the operator before and after the clock test, with lines joined by CRLF.
        /// </summary>
        public override void GetClockTestMessages(out string msgAtTestStart, out string msgAtTestEnd)
        {
            msgAtTestStart =
                "1. Соедините коннектор К317 с коннектором К164(X4 СКС6);\r\n" +
            "2. Выберите пункт меню 'Прибор' -> 'Тест' -> 'Часы' и нажмите 'Стрелка вниз'";
            msgAtTestEnd =
                "1.Для выхода из теста нажмите клавишу МЕНЮ;\r\n" +
                "2.Соедините коннекторы К317 - К258, К254 - К164.";
        }

        public override string CalibrationJumperName { get { return "X42"; } }
    }

}
