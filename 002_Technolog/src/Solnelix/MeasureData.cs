/*
 * Holds one device's calibration row. The identity, manufacturer code, version, Qmax, Dn and
 * orifice type are fixed by the internal constructor. The flow readings, errors and statistics are
 * mutable, and many are nullable so that a missing value can stay null. Flags such as Enabled,
 * stable and dontCal, the warnings and commError sit on the same object beside the readings.
 */
using System;

namespace Technolog.Solnelix
{
    public class MeasureData
    {
        public readonly M410Id device;

        private string ver;

        public double q_acc;

        public int mfgCode;

        public float prevQ;

	    public double errAcc;

		internal double stdDev_acc;

        public bool dontCal;

        public bool Enabled { get; set; }

        public string Version
        {
            get { return ver; }
            private set { ver = value; }
        }

        public int Dn { get; private set; }

        public float Qmax { get; private set; }

        public Orifice orificeType { get; private set; }



        /// <summary>
        /// Serial number of the device.
        /// </summary>
        public int serialNo
        {
            // Reads through to the M410Id given at construction, so later changes to that object's
            // serialNo show here.
            get { return device.serialNo; }
        }

        public float Q { get; set; }
            
		public double? Qavg { get; set; }

        public double? Qp { get; set; }

        public double? err { get; set; }

        public double? errAvg { get; set; }

	    public double? sDA1e { get; set; }

	    public double? sDA2e { get; set; }

	    public double? sD1e { get; set; }

	    public double? sD2e { get; set; }

        public double sQ { get; set; }

        public double? Kvar { get; set; }

        internal MeasureData( M410Id dev, int mfgCode, string ver, float qmax, int dn, 
            Orifice orifType )
        {
            // Every new row starts enabled.
            Enabled = true;
            device = dev;
            this.mfgCode = mfgCode;
            Version = ver;
            Qmax = qmax;
            Dn = dn;
            orificeType = orifType;
        }

        public bool stable {get;set;}

        public CalWarnings Warnings { get; set; }

        public string commError { get; set; }
    }
}
