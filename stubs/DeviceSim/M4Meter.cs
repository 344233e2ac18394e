// Stand-in for M4 meters on a serial line (see Program.cs): answers the session request with the
// meter's ident, and reads and writes its tags; text written to a tag is taken in the tag's own
// type, as the meter does. Seed: <M4Meter NT Ident><Tag Ch Ord Type Value/>...</M4Meter>, with
// Type uint, float, text, octets (hex bytes) or flags (numbers of the set flags); a tag with
// Measure="F0" (and the like) reads what the СКС-6 stand gives out on that measure.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Xml;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Meters;

namespace DeviceSim
{
    public class M4Device
    {
        /// <summary>
        /// Tags of the meter's own making: the flash format command and its progress and result
        /// </summary>
        const int TAG_FORMAT = 9000, TAG_FORMAT_RESULT = 9001;

        public readonly byte NT;
        public readonly byte[] Ident;
        public readonly Dictionary<Tuple<int, int>, object> Tags = new Dictionary<Tuple<int, int>, object>();
        private readonly Dictionary<Tuple<int, int>, string> measures = new Dictionary<Tuple<int, int>, string>();
        private DateTime formatStarted = DateTime.MinValue;

        public M4Device(XmlElement seed)
        {
            NT = (byte)Number(seed.GetAttribute("NT"));
            Ident = (byte[])Parse("octets", seed.GetAttribute("Ident"));
            foreach (XmlElement t in seed.SelectNodes("Tag"))
            {
                var key = Tuple.Create(Number(t.GetAttribute("Ch")), Number(t.GetAttribute("Ord")));
                if (t.HasAttribute("Measure")) measures[key] = t.GetAttribute("Measure");
                Tags[key] = Parse(t.GetAttribute("Type"), t.GetAttribute("Value"));
            }
        }

        public static int Number(string s)
        {
            return s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : Convert.ToInt32(s);
        }

        static object Parse(string type, string text)
        {
            switch (type)
            {
                case "uint": return text.StartsWith("0x") ? Convert.ToUInt32(text.Substring(2), 16) : Convert.ToUInt32(text);
                case "float": return Convert.ToSingle(text, CultureInfo.InvariantCulture);
                case "text": return text;
                case "octets": return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(b => Convert.ToByte(b, 16)).ToArray();
                case "flags": return text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                default: throw new Exception("неизвестный тип тэга: " + type);
            }
        }

        static string TypeOf(object v)
        {
            return v is uint ? "uint" : v is float ? "float" : v is string ? "text" : v is byte[] ? "octets" : "flags";
        }

        public static string Show(object v)
        {
            return v is byte[] ? BitConverter.ToString((byte[])v).Replace('-', ' ') : v is int[] ? string.Join(",", (int[])v) : Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public virtual object Get(Tuple<int, int> key)
        {
            lock (Tags)
            {
                if (!Tags.ContainsKey(key)) throw new M4TagException(1);
                // the format takes two seconds
                if (key.Item2 == TAG_FORMAT) return (uint)Math.Min(100, (DateTime.Now - formatStarted).TotalMilliseconds / 20);
                if (measures.ContainsKey(key)) return Bench.Measure(measures[key]);
                return Tags[key];
            }
        }

        /// <summary>
        /// Sets a tag; text is taken in the tag's type. A value that does not fit is refused.
        /// </summary>
        public virtual void Set(Tuple<int, int> key, object value)
        {
            lock (Tags)
            {
                if (!Tags.ContainsKey(key)) throw new M4TagException(1);
                object old = Tags[key];
                try
                {
                    if (value is string && !(old is string)) value = Parse(TypeOf(old), (string)value);
                }
                catch (FormatException) { throw new M4TagException(2); }
                catch (OverflowException) { throw new M4TagException(2); }
                if (value.GetType() != old.GetType()) throw new M4TagException(2);
                Tags[key] = value;
                if (key.Item2 == TAG_FORMAT)
                {
                    formatStarted = DateTime.Now;
                    Tags[Tuple.Create(0, TAG_FORMAT_RESULT)] = "OK";
                }
            }
        }
    }

    /// <summary>
    /// A serial line with M4 meters on it.
    /// </summary>
    public class M4Line
    {
        public readonly List<M4Device> Devices = new List<M4Device>();
        public event Action<M4Device, int, int, object> Written;
        private readonly SerialPort port;

        public M4Line(string portName, string seedFile)
        {
            var doc = new XmlDocument();
            doc.Load(seedFile);
            foreach (XmlElement m in doc.SelectNodes("//M4Meter"))
                Devices.Add(m.GetAttribute("Ident").StartsWith(Lgk410Meter.IDENT) ? new Lgk410Meter(m) : new M4Device(m));
            port = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One);
        }

        public void Start()
        {
            port.Open();
            new Thread(serve) { IsBackground = true, Name = "M4 " + port.PortName }.Start();
        }

        public void Stop()
        {
            port.Close();
        }

        private void serve()
        {
            try
            {
                while (true)
                {
                    M4Packet rq;
                    try
                    {
                        // the one legacy request, the session request, carries no data
                        rq = M4Packet.Receive(next, f => 0);
                    }
                    catch (Galsanor.Comms.ECommException) { continue; }
                    M4Device dev = Devices.FirstOrDefault(d => rq.NT == d.NT || rq.NT == 0xFF);
                    if (dev == null) continue;
                    var rsp = new M4Packet() { NT = dev.NT, FunctionCode = rq.FunctionCode, Extended = rq.Extended, ID = rq.ID, Attributes = rq.Attributes };
                    if (rq.FunctionCode == M4Opcode.Handshake) rsp.Data = dev.Ident;
                    else if (rq.FunctionCode == M4Opcode.GetTable || rq.FunctionCode == M4Opcode.SetTable) rsp.Data = table(dev, rq);
                    else continue;
                    byte[] b = rsp.ToBytes();
                    port.Write(b, 0, b.Length);
                }
            }
            catch (Exception ex)
            {
                if (port.IsOpen) Console.Error.WriteLine("M4 " + port.PortName + ": " + ex);
            }
        }

        private byte next()
        {
            int b = port.ReadByte();
            if (b < 0) throw new System.IO.EndOfStreamException("линия закрыта");
            return (byte)b;
        }

        private byte[] table(M4Device dev, M4Packet rq)
        {
            var answer = new List<byte>();
            for (int k = 0; k < rq.Data.Length; )
            {
                object pnum, value = null;
                k += Galsanor4M.ParseTag(rq.Data, k, out pnum);
                byte[] p = (byte[])pnum;
                var key = Tuple.Create((int)p[0], p[1] | p[2] << 8);
                if (rq.FunctionCode == M4Opcode.SetTable)
                    k += Galsanor4M.ParseTag(rq.Data, k, out value);
                try
                {
                    if (rq.FunctionCode == M4Opcode.GetTable)
                        answer.AddRange(Galsanor4M.MakeTag(dev.Get(key)));
                    else
                    {
                        dev.Set(key, value);
                        answer.AddRange(Galsanor4M.MakeTag(Galsanor4M.TAG_ACK, new byte[] { 0 }));
                        Written?.Invoke(dev, key.Item1, key.Item2, dev.Tags[key]);
                    }
                }
                catch (M4TagException ex)
                {
                    answer.AddRange(Galsanor4M.MakeTag(Galsanor4M.TAG_ERR, new byte[] { ex.Code }));
                }
            }
            return answer.ToArray();
        }
    }
}
