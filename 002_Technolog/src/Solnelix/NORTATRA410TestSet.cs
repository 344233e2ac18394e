using System;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Тестовый набор ЛГК410
	/// </summary>
	public class NORTATRA410TestSet : M4TestSet
	{
		public const string TargetName = "ЛГК410";

		public NORTATRA410TestSet(string profileFilename) : base(profileFilename, Meter.LGK410, BaudRate.b9600)
		{
		}

		public override string TargetDeviceName { get { return TargetName; } }

		public override string BarDevCode { get { return "410"; } }

		protected override byte[] deviceIdentBytes { get { return new byte[] { 0x10, 0x04 }; } }
	}
}
