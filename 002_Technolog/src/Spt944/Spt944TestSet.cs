/*
 * Configures the M4TestSet base for the СПТ944 device. The base receives the profile file,
 * Meter.SPT944 and a 2400 baud rate, and the overrides supply the device code, name,
 * identification bytes and tag numbers.
 */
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
        /// Marked for Local storage and edited with the serial-port editor.
        /// </summary>
        [Parameter(StorageType = ParameterStorageType.Local, Name = "Порт ИТФ941", Editor = EditorKind.SerialPort, Description = "Порт к которому подключен интерфейс ИТФ941 прибора")]
        public String devicePort941;
        #endregion // Параметры профиля

        public Spt944TestSet(String profileFilename) : base(profileFilename, Meter.SPT944, BaudRate.b2400)
        {
        }

        public override string BarDevCode { get { return "944"; } }

        /// <summary>
        /// TargetDeviceName returns this constant, so the same name can also be read without an
        /// instance.
        /// </summary>
        public const String TargetName = "СПТ944"; 
        public override string TargetDeviceName { get { return TargetName; } }
        protected override byte[] deviceIdentBytes { get { return new byte[] { 0x46, 0x0A }; } }

        public override int TAG_TO { get { return 0x07; } }
        public override int TAG_DO { get { return 0x08; } }
    }
}
