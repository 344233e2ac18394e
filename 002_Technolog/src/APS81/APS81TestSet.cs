/*
 * Test set for the APS81 device. It reuses the M4T test set with the meter type fixed to APS81 and
 * 2400 baud, and supplies its own display name, barcode device code and identification bytes.
 */
using System;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;

namespace Technolog.APS81
{
	/// <summary>
	/// Тестовый набор АПС81
	/// </summary>
	public class APS81TestSet : M4TestSet
	{
		public const string TargetName = "АПС81";

		public APS81TestSet(string profileFilename) : base(profileFilename, Meter.APS81, BaudRate.b2400)
		{
		}

		public override string TargetDeviceName { get { return TargetName; } }

		public override string BarDevCode { get { return "081"; } }

		protected override byte[] deviceIdentBytes { get { return new byte[] { 0x81, 0x00 }; } }
	}
}
