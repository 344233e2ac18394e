// Stand-in for M4 meters on a serial line (see Program.cs): answers the session request with the
// meter's ident, and reads and writes its tags; text written to a tag is taken in the tag's own
// type, as the meter does. Seed: <M4Meter NT Ident><Tag Ch Ord Type Value/>...</M4Meter>, with
// Type uint, float, text, octets (hex bytes) or flags (numbers of the set flags); a tag with
// Measure="F0" (and the like) reads what the СКС-6 stand gives out on that measure. Archive
// records: <Archive Ch Id Time Values/>, the values (floats) separated by spaces.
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
        /// Tags of the meter's own making: the flash format command and its progress and result;
        /// the version line and the restart command; the firmware pages (one tag a page)
        /// </summary>
        const int TAG_FORMAT = 9000, TAG_FORMAT_RESULT = 9001, TAG_VERSION = 0x2060, TAG_RESTART = 0x2061, TAG_FLASH_PAGE = 32768, TAG_CALC_CONTROL = 9002;
        /// <summary>
        /// Where the firmware image holds its "type vX.Y.Z" ident
        /// </summary>
        const int FIRMWARE_IDENT = 393152;

        public readonly byte NT;
        public readonly byte[] Ident;
        public readonly Dictionary<Tuple<int, int>, object> Tags = new Dictionary<Tuple<int, int>, object>();
        private readonly Dictionary<Tuple<int, int>, string> measures = new Dictionary<Tuple<int, int>, string>();
        private DateTime formatStarted = DateTime.MinValue;
        public readonly SortedDictionary<int, byte[]> FirmwarePages = new SortedDictionary<int, byte[]>();
        public readonly Dictionary<Tuple<int, int, DateTime>, float[]> Archives = new Dictionary<Tuple<int, int, DateTime>, float[]>();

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
            foreach (XmlElement a in seed.SelectNodes("Archive"))
                Archives[Tuple.Create(Number(a.GetAttribute("Ch")), Number(a.GetAttribute("Id")), DateTime.Parse(a.GetAttribute("Time"), CultureInfo.InvariantCulture))] =
                    a.GetAttribute("Values").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => Convert.ToSingle(v, CultureInfo.InvariantCulture)).ToArray();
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
                if (key.Item2 >= TAG_FLASH_PAGE && value is byte[])
                {
                    FirmwarePages[key.Item2 - TAG_FLASH_PAGE] = (byte[])value;
                    return;
                }
                if (key.Item2 == TAG_RESTART) restart();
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
                // a calculation command is done at once
                if (key.Item2 == TAG_CALC_CONTROL) Tags[key] = 0u;
                if (key.Item2 == TAG_FORMAT)
                {
                    formatStarted = DateTime.Now;
                    Tags[Tuple.Create(0, TAG_FORMAT_RESULT)] = "OK";
                }
            }
        }

        /// <summary>
        /// A restart runs the firmware written page by page: its ident joins the version line
        /// </summary>
        private void restart()
        {
            byte[] image = FirmwarePages.Values.SelectMany(p => p).ToArray();
            if (image.Length <= FIRMWARE_IDENT) return;
            string ident = System.Text.Encoding.ASCII.GetString(image, FIRMWARE_IDENT, Array.IndexOf(image, (byte)0, FIRMWARE_IDENT) - FIRMWARE_IDENT);
            var version = Tuple.Create(0, TAG_VERSION);
            string[] words = ((string)Tags[version]).Split(' ');
            Tags[version] = words[0] + " " + words[1] + " " + ident;
        }
    }

    /// <summary>
    /// A serial line with M4 meters on it.
    /// </summary>
    public class M4Line
    {
        public readonly List<M4Device> Devices = new List<M4Device>();
        public event Action<M4Device, int, int, object> Written;
        private readonly SerialPort[] ports;

        /// <param name="portNames">the line's ports, comma-separated: the same meters on each (RS232, USB)</param>
        public M4Line(string portNames, string seedFile)
        {
            var doc = new XmlDocument();
            doc.Load(seedFile);
            foreach (XmlElement m in doc.SelectNodes("//M4Meter"))
                Devices.Add(m.GetAttribute("Ident").StartsWith(Lgk410Meter.IDENT) ? new Lgk410Meter(m) : new M4Device(m));
            ports = portNames.Split(',').Select(p => new SerialPort(p, 9600, Parity.None, 8, StopBits.One)).ToArray();
        }

        public void Start()
        {
            foreach (SerialPort port in ports)
            {
                port.Open();
                new Thread(() => serve(port)) { IsBackground = true, Name = "M4 " + port.PortName }.Start();
            }
        }

        public void Stop()
        {
            foreach (SerialPort port in ports)
                port.Close();
        }

        private void serve(SerialPort port)
        {
            try
            {
                while (true)
                {
                    M4Packet rq;
                    try
                    {
                        // the one legacy request, the session request, carries no data
                        rq = M4Packet.Receive(() => next(port), f => 0);
                    }
                    catch (Galsanor.Comms.ECommException) { continue; }
                    M4Device dev = Devices.FirstOrDefault(d => rq.NT == d.NT || rq.NT == 0xFF);
                    if (dev == null) continue;
                    var rsp = new M4Packet() { NT = dev.NT, FunctionCode = rq.FunctionCode, Extended = rq.Extended, ID = rq.ID, Attributes = rq.Attributes };
                    if (rq.FunctionCode == M4Opcode.Handshake) rsp.Data = dev.Ident;
                    else if (rq.FunctionCode == M4Opcode.GetTable || rq.FunctionCode == M4Opcode.SetTable) rsp.Data = table(dev, rq);
                    else if (rq.FunctionCode == M4Opcode.ReadArchive) rsp.Data = archive(dev, rq);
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

        private static byte next(SerialPort port)
        {
            int b = port.ReadByte();
            if (b < 0) throw new System.IO.EndOfStreamException("линия закрыта");
            return (byte)b;
        }

        private byte[] archive(M4Device dev, M4Packet rq)
        {
            object pnum, time;
            int k = Galsanor4M.ParseTag(rq.Data, 0, out pnum);
            Galsanor4M.ParseTag(rq.Data, k, out time);
            byte[] p = (byte[])pnum, t = (byte[])time;
            var key = Tuple.Create((int)p[0], p[1] | p[2] << 8, new DateTime(2000 + t[0], t[1], t[2], t[3], t[4], t[5]));
            if (!dev.Archives.ContainsKey(key)) return Galsanor4M.MakeTag(Galsanor4M.TAG_ERR, new byte[] { 1 });
            return Galsanor4M.MakeTag(t).Concat(dev.Archives[key].SelectMany(v => Galsanor4M.MakeTag(v))).ToArray();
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
                        Written?.Invoke(dev, key.Item1, key.Item2, dev.Tags.ContainsKey(key) ? dev.Tags[key] : value);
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
