// Stand-in for a ЛГК410 flow meter on its M4 line (see M4Meter.cs; several on one line at their bus
// addresses, seed seeds/lgk410.xml). Its flow Q wanders by up to ±0.5 % around the bench's flow, the
// value of tag 2: when that is set anew (the bench's valve turned), the flow settles to it as a
// bench's does, the difference falling to 1/e each second.
// The calculation-control command Start (tag 9002) restarts the calculations: the totals, volume
// (tag 16) and running time (17), go to zero and the command tag reads 0 again. Its digital outputs
// 2 and 3 drive the СКС-6 stand's inputs 4 and 8 (Bench.Inputs): an output signals a flow above the
// upper setpoint, KDn = 3 and AKDn = 2 with Q > UV in the user data (channel 1), and is set anew
// whenever the user data are written.
using System;
using System.Globalization;
using System.Xml;

namespace DeviceSim
{
    public class Lgk410Meter : M4Device
    {
        /// <summary>
        /// The ident (session reply) of a ЛГК410
        /// </summary>
        public const string IDENT = "10 04";
        const int Q = 2, V = 16, T = 17, CALC_CONTROL = 9002, START = 1;
        /// <summary>
        /// User data: the function and argument of outputs 2 and 3, the upper setpoint
        /// </summary>
        const int KD2 = 4, KD3 = 6, AKD2 = 8, AKD3 = 9, UV = 10;
        static readonly Random noise = new Random();
        double flow;
        DateTime flowAt;

        public Lgk410Meter(XmlElement seed) : base(seed)
        {
        }

        public override object Get(Tuple<int, int> key)
        {
            object v = base.Get(key);
            if (!key.Equals(Tuple.Create(0, Q))) return v;
            lock (noise)
            {
                DateTime now = DateTime.Now;
                flow = flowAt == default(DateTime) ? (float)v : (float)v + (flow - (float)v) * Math.Exp(-(now - flowAt).TotalSeconds);
                flowAt = now;
                return (float)(flow * (1 + 0.01 * (noise.NextDouble() - 0.5)));
            }
        }

        public override void Set(Tuple<int, int> key, object value)
        {
            base.Set(key, value);
            lock (Tags)
            {
                if (key.Equals(Tuple.Create(0, CALC_CONTROL)) && value is uint && (uint)value == START)
                {
                    Tags[Tuple.Create(0, V)] = 0f;
                    Tags[Tuple.Create(0, T)] = 0u;
                    Tags[key] = 0u;
                }
                if (key.Item1 == 1)
                    Bench.Inputs = Bench.Inputs & ~0xC | (output(KD2, AKD2) ? 4 : 0) | (output(KD3, AKD3) ? 8 : 0);
            }
        }

        bool output(int kd, int akd)
        {
            double uv;
            return user(kd) == "3" && user(akd) == "2" && double.TryParse(user(UV), NumberStyles.Float, CultureInfo.InvariantCulture, out uv)
                && (float)Get(Tuple.Create(0, Q)) > uv;
        }

        string user(int ordinal)
        {
            object v;
            return Tags.TryGetValue(Tuple.Create(1, ordinal), out v) ? v as string : null;
        }
    }
}
