/*
 * Sets up the M4TestSet base for Meter.SPE543 at 2400 baud and returns fixed values for
 * TargetDeviceName, BarDevCode "543" and deviceIdentBytes.
 */
using System;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;

namespace Technolog.Spe543
{
	/// <summary>
	/// Тестовый набор СПЕ543
	/// </summary>
	public class Spe543TestSet : M4TestSet
	{
		public const string TargetName = "СПЕ543";

		public Spe543TestSet(string profileFilename) : base(profileFilename, Meter.SPE543, BaudRate.b2400)
		{
		}

		public override string TargetDeviceName { get { return TargetName; } }

		public override string BarDevCode { get { return "543"; } }

		protected override byte[] deviceIdentBytes { get { return new byte[] { 0x43, 0x05 }; } }
	}
}
