using System;
using System.IO.Ports;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;

namespace Technolog.Spt944
{
    public class Spt944TestSet : M4TestSet
    {
        #region Параметры профиля
        /// <summary>
        /// Local storage parameter holding the serial port for the ИТФ941 interface, chosen with
        /// the serial port editor.
        /// </summary>
        [Parameter(StorageType = ParameterStorageType.Local, Name = "Порт ИТФ941", Editor = EditorKind.SerialPort, Description = "Порт к которому подключен интерфейс ИТФ941 прибора")]
        public String devicePort941;
        #endregion // Параметры профиля

        /// <summary>
        /// Fixes the meter type to SPT944 and the baud rate to 2400 for the base set.
        /// </summary>
        public Spt944TestSet(String profileFilename) : base(profileFilename, Meter.SPT944, BaudRate.b2400)
        {
        }

        public override string BarDevCode { get { return "944"; } }

        public const String TargetName = "СПТ944"; 
        public override string TargetDeviceName { get { return TargetName; } }
        /// <summary>
        /// A new array is returned on every read, so callers cannot change a shared copy.
        /// </summary>
        protected override byte[] deviceIdentBytes { get { return new byte[] { 0x46, 0x0A }; } }

        public override int TAG_TO { get { return 0x07; } }
        public override int TAG_DO { get { return 0x08; } }
    }
}
