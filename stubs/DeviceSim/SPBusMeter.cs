// Stand-in for an SPBus meter, СПТ963 or СПГ761.3 by its seed (see Program.cs), on a serial line:
// answers its identifier, reads and writes its parameters by channel, number and index, and gives
// the header and records of its archives. Its clock runs from the moment it is set (parameters 020
// and 021); 026н01 = 1 resets it (totals to zero, archives cleared; the flag reads 1 for a second),
// 026н00 = 1 starts counting, which runs to the end of the clock's hour. At the end of every hour
// each archive gets a record of the totals. Seed: <SPBusMeter Ident> with
//   <Tag Name Value [Unit]/>: a parameter the program may write;
//   <Tag Name Measure Gain Offset [Unit]/>: Gain * (the СКС-6 measure, Bench) + Offset;
//   <Total Name Value Rate [Unit]/>: a total that grows by Rate an hour while counting;
//   <Archive Numbers><Field Name Total/>...</Archive>: archives whose fields hold those totals.
// Name with Ch="1-16 20" names the parameter of each of those channels (т channels with two digits).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Xml;
using Galsanor.Comms.Protocols.SPBus;

namespace DeviceSim
{
    public class SPBusMeter
    {
        class Param
        {
            public string Value, Unit, Measure;
            public double Gain, Offset, Rate;
            public bool IsTotal;
        }

        class Field
        {
            public Tuple<int, int, int> Key, Total;
            public string Name;
        }

        static readonly Tuple<int, int, int> COUNT = Key("026н00"), RESET = Key("026н01"), DATE = Key(SPBusProtocol.TAG_DATE), TIME = Key(SPBusProtocol.TAG_TIME);
        static readonly CultureInfo inv = CultureInfo.InvariantCulture;

        public string Ident;
        private readonly Dictionary<Tuple<int, int, int>, Param> tags = new Dictionary<Tuple<int, int, int>, Param>();
        private readonly List<Field> fields = new List<Field>();
        /// <summary>
        /// Records of each archive: time and fields
        /// </summary>
        public readonly Dictionary<int, List<Tuple<DateTime, string[]>>> Archives = new Dictionary<int, List<Tuple<DateTime, string[]>>>();
        private readonly SerialPort port;
        private Timer clock;
        private TimeSpan offset;
        /// <summary>
        /// Meter time of the last look at the clock; seconds counted, and the meter time counting
        /// (re)started
        /// </summary>
        private DateTime last;
        private double counted;
        private DateTime countFrom;
        private bool counting;
        private DateTime resetUntil;

        public SPBusMeter(string portName, string seedFile)
        {
            var doc = new XmlDocument();
            doc.Load(seedFile);
            var seed = (XmlElement)doc.SelectSingleNode("//SPBusMeter");
            Ident = seed.GetAttribute("Ident");
            foreach (XmlElement t in seed.SelectNodes("Tag|Total"))
                foreach (string name in names(t))
                    tags[Key(name)] = new Param()
                    {
                        Value = t.GetAttribute("Value"), Unit = t.GetAttribute("Unit"), Measure = t.GetAttribute("Measure"), IsTotal = t.Name == "Total",
                        Gain = number(t, "Gain", 1), Offset = number(t, "Offset", 0), Rate = number(t, "Rate", 0)
                    };
            foreach (XmlElement a in seed.SelectNodes("Archive"))
            {
                foreach (string n in a.GetAttribute("Numbers").Split(' '))
                    Archives[int.Parse(n)] = new List<Tuple<DateTime, string[]>>();
                foreach (XmlElement f in a.SelectNodes("Field"))
                    fields.AddRange(names(f).Zip(names(f, "Total"), (n, total) => new Field() { Key = Key(n), Total = Key(total), Name = n }));
            }
            last = DateTime.Now;
            port = new SerialPort(portName, 2400, Parity.None, 8, StopBits.One);
        }

        static double number(XmlElement e, string attr, double dflt)
        {
            return e.HasAttribute(attr) ? double.Parse(e.GetAttribute(attr), inv) : dflt;
        }

        static IEnumerable<string> names(XmlElement e, string attr = "Name")
        {
            string name = e.GetAttribute(attr);
            if (!e.HasAttribute("Ch")) return new[] { name };
            return e.GetAttribute("Ch").Split(' ').SelectMany(r =>
            {
                int[] ends = r.Split('-').Select(int.Parse).ToArray();
                return Enumerable.Range(ends[0], ends[ends.Length - 1] - ends[0] + 1);
            }).Select(ch => name + ch.ToString(name.EndsWith("т") ? "00" : "0"));
        }

        public static Tuple<int, int, int> Key(string name)
        {
            int ch, ord, idx;
            SPBusProtocol.SplitTagName(name, out ch, out ord, out idx);
            return Tuple.Create(ch, ord, idx);
        }

        static Tuple<int, int, int> Key(List<string> address)
        {
            return Tuple.Create(int.Parse(address[0]), int.Parse(address[1]), address.Count > 2 ? int.Parse(address[2]) : -1);
        }

        public DateTime Now
        {
            get { return DateTime.Now + offset; }
        }

        /// <summary>
        /// Ends the hours the clock has passed: counting stops at its hour's end, and every archive
        /// gets a record of that hour
        /// </summary>
        private void advance()
        {
            DateTime now = Now;
            for (DateTime h = last.Date.AddHours(last.Hour + 1); h <= now; h = h.AddHours(1))
            {
                stopCount(h);
                foreach (var a in Archives.Values)
                    a.Add(Tuple.Create(h, fields.Select(f => show(tags[f.Total])).ToArray()));
            }
            last = now;
        }

        private void stopCount(DateTime at)
        {
            if (counting) counted += (at - countFrom).TotalSeconds;
            counting = false;
        }

        private void setClock(DateTime t)
        {
            if (counting) counted += (Now - countFrom).TotalSeconds;
            countFrom = last = t;
            offset = t - DateTime.Now;
        }

        private string show(Param p)
        {
            if (p.IsTotal) return (double.Parse(p.Value, inv) + p.Rate * (counted + (counting ? (Now - countFrom).TotalSeconds : 0)) / 3600).ToString("0.######", inv);
            if (p.Measure != "") return (p.Gain * Bench.Measure(p.Measure) + p.Offset).ToString("0.######", inv);
            return p.Value;
        }

        public string Get(Tuple<int, int, int> key)
        {
            if (key.Equals(COUNT)) return counting ? "1" : "0";
            if (key.Equals(RESET)) return DateTime.Now < resetUntil ? "1" : "0";
            if (key.Equals(DATE) || key.Equals(TIME)) return Now.ToString(SPBusProtocol.RecordTimeFormat, inv).Split(' ')[key.Equals(DATE) ? 0 : 1];
            Param p;
            return tags.TryGetValue(key, out p) ? show(p) : "ERROR";
        }

        public void Set(Tuple<int, int, int> key, string value)
        {
            if (key.Equals(COUNT))
            {
                if (value == "1" && !counting) countFrom = Now;
                if (value == "1") counting = true; else stopCount(Now);
            }
            else if (key.Equals(RESET) && value == "1")
            {
                counting = false;
                counted = 0;
                foreach (Param p in tags.Values.Where(p => p.IsTotal)) p.Value = "0";
                foreach (var a in Archives.Values) a.Clear();
                resetUntil = DateTime.Now.AddSeconds(1);
            }
            else if (key.Equals(DATE))
                setClock(DateTime.ParseExact(value, "dd-MM-yy", inv) + Now.TimeOfDay);
            else if (key.Equals(TIME))
                setClock(Now.Date + DateTime.ParseExact(value, "HH-mm-ss", inv).TimeOfDay);
            else if (tags.ContainsKey(key) && !tags[key].IsTotal && tags[key].Measure == "")
                tags[key].Value = value;
            else
                throw new Exception("параметр не записывается");
        }

        public void Start()
        {
            port.Open();
            clock = new Timer(_ => { lock (this) advance(); }, null, 1000, 1000);
            new Thread(serve) { IsBackground = true, Name = "SPBus " + port.PortName }.Start();
        }

        public void Stop()
        {
            clock?.Dispose();
            port.Close();
        }

        private byte next()
        {
            int b = port.ReadByte();
            if (b < 0) throw new System.IO.EndOfStreamException("линия закрыта");
            return (byte)b;
        }

        private void serve()
        {
            try
            {
                while (true)
                {
                    SPBusPacket rq;
                    try
                    {
                        rq = SPBusPacket.Receive(next);
                    }
                    catch (Galsanor.Comms.ECommException) { continue; }
                    if (rq.DAD != SPBusProtocol.DeviceAddress) continue;
                    var rsp = new SPBusPacket() { DAD = rq.SAD, SAD = SPBusProtocol.DeviceAddress, Func = rq.Func };
                    try
                    {
                        lock (this)
                        {
                            advance();
                            answer(rq, rsp);
                        }
                    }
                    catch (Exception ex)
                    {
                        rsp.Func = SPBusFunc.Error;
                        rsp.Records.Clear();
                        rsp.Records.Add(new SPBusRecord(ex.Message));
                    }
                    byte[] b = rsp.ToBytes();
                    port.Write(b, 0, b.Length);
                }
            }
            catch (Exception ex)
            {
                if (port.IsOpen) Console.Error.WriteLine("SPBus " + port.PortName + ": " + ex);
            }
        }

        private void answer(SPBusPacket rq, SPBusPacket rsp)
        {
            switch (rq.Func)
            {
                case SPBusFunc.Ident:
                    rsp.Records.Add(new SPBusRecord(Ident));
                    break;
                case SPBusFunc.ReadParams:
                    rsp.Func = SPBusFunc.ParamValues;
                    foreach (SPBusRecord r in rq.Records)
                    {
                        var key = Key(r.Fields);
                        rsp.Records.Add(new SPBusRecord(Get(key), tags.ContainsKey(key) ? tags[key].Unit : ""));
                    }
                    break;
                case SPBusFunc.WriteParams:
                    foreach (SPBusRecord r in rq.Records)
                    {
                        Set(Key(r.Fields.Take(r.FieldCount - 1).ToList()), r.Fields.Last());
                        Console.WriteLine("SPBus {0}: {1}", port.PortName, string.Join(" ", r.Fields));
                    }
                    rsp.Func = SPBusFunc.Ack;
                    break;
                case SPBusFunc.ArchiveHeader:
                    archive(rq);
                    rsp.Records.AddRange(fields.Select(f => new SPBusRecord(f.Key.Item1.ToString(), f.Key.Item2.ToString(), f.Name)));
                    break;
                case SPBusFunc.ArchiveRecord:
                    DateTime from = DateTime.ParseExact(rq.Records[1].Fields[0], SPBusProtocol.RecordTimeFormat, inv);
                    var rec = archive(rq).FirstOrDefault(x => x.Item1 >= from);
                    if (rec != null)
                        rsp.Records.AddRange(new[] { new SPBusRecord(rec.Item1.ToString(SPBusProtocol.RecordTimeFormat, inv)), new SPBusRecord(rec.Item2) });
                    break;
                default:
                    throw new Exception("неизвестная функция");
            }
        }

        private List<Tuple<DateTime, string[]>> archive(SPBusPacket rq)
        {
            List<Tuple<DateTime, string[]>> a;
            if (!Archives.TryGetValue(int.Parse(rq.Records[0].Fields[0]), out a)) throw new Exception("нет архива " + rq.Records[0].Fields[0]);
            return a;
        }
    }
}
