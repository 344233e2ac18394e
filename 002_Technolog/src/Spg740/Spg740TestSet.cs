/*
 * Sets up SPx40TestSet for Meter.SPG740 at 2400 baud. The overrides return fixed values: the name
 * СПГ740, BarDevCode "740" and two deviceIdentBytes.
 */
using System;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;
using Technolog.SPx40;

namespace Technolog.Spg740
{
	/// <summary>
	/// Тестовый набор СПГ740
	/// </summary>
	public class Spg740TestSet : SPx40TestSet
	{
		public const string TargetName = "СПГ740";

		public Spg740TestSet(string profileFilename) : base(profileFilename, Meter.SPG740, BaudRate.b2400)
		{
		}

		public override string TargetDeviceName { get { return TargetName; } }

		public override string BarDevCode { get { return "740"; } }

		protected override byte[] deviceIdentBytes { get { return new byte[] { 0x40, 0x07 }; } }
	}
}
