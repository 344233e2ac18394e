/*
 * Sets up SPx40TestSet for Meter.SPT940 at 2400 baud and returns fixed values for
 * TargetDeviceName, BarDevCode "940" and deviceIdentBytes. It also overrides TAG_TO and TAG_DO
 * with fixed numbers, which Spg740TestSet leaves to its base.
 */
using System;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;
using Technolog.SPx40;

namespace Technolog.Spt940
{
	/// <summary>
	/// Тестовый набор СПТ940
	/// </summary>
	public class Spt940TestSet : SPx40TestSet
	{
		public const string TargetName = "СПТ940";

		public Spt940TestSet(string profileFilename) : base(profileFilename, Meter.SPT940, BaudRate.b2400)
		{
		}

		public override string TargetDeviceName { get { return TargetName; } }

		public override string BarDevCode { get { return "940"; } }

		protected override byte[] deviceIdentBytes { get { return new byte[] { 0x40, 0x09 }; } }

		public override int TAG_TO { get { return 0x07; } }
		public override int TAG_DO { get { return 0x08; } }
	}
}
