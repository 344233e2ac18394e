// Stand-ins for the devices on the test bench, in one console program: each role answers as its
// device on a serial line (the far end of a socat pseudo-terminal pair), keeping the device's
// state in memory, seeded from an XML file. Started by stubs/start.sh:
//   DeviceSim.exe [--sks PORT] [--loader PORT VERSION] [--printer TCPPORT] [--m4 PORT SEED]... [--spbus PORT SEED]...
// Its console stands for the devices' front panels: "set NT CH ORD VALUE" sets a tag (a key or a
// jumper that the operator turns), "get NT CH ORD" shows one; what the program writes is printed.
using System;
using System.Collections.Generic;

namespace DeviceSim
{
    static class Program
    {
        static void Main(string[] args)
        {
            var lines = new List<M4Line>();
            Sks6Stand stand = null;
            Bootloader loader = null;
            LabelPrinter printer = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--m4": lines.Add(new M4Line(args[++i], args[++i])); break;
                    case "--sks": stand = new Sks6Stand(args[++i]); break;
                    case "--loader": loader = new Bootloader(args[++i], args[++i]); break;
                    case "--spbus": new SPBusMeter(args[++i], args[++i]).Start(); break;
                    case "--printer": printer = new LabelPrinter(int.Parse(args[++i])); break;
                    default: Console.Error.WriteLine("неизвестный аргумент: " + args[i]); return;
                }
            }
            stand?.Start();
            loader?.Start();
            if (printer != null)
            {
                printer.Printed += text => Console.WriteLine("принтер:\n" + text);
                printer.Start();
            }
            foreach (var l in lines)
            {
                l.Written += (d, ch, ord, v) => Console.WriteLine("NT {0}: {1}/{2} = {3}", d.NT, ch, ord, M4Device.Show(v));
                l.Start();
            }
            string cmd;
            while ((cmd = Console.ReadLine()) != null)
            {
                try
                {
                    string[] p = cmd.Split(new[] { ' ' }, 5, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length == 0) continue;
                    M4Device dev = lines.SelectDevice((byte)M4Device.Number(p[1]));
                    var key = Tuple.Create(M4Device.Number(p[2]), M4Device.Number(p[3]));
                    if (p[0] == "set") dev.Set(key, p[4]);
                    Console.WriteLine("NT {0}: {1}/{2} = {3}", dev.NT, key.Item1, key.Item2, M4Device.Show(dev.Tags[key]));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("ошибка: " + ex.Message);
                }
            }
        }

        static M4Device SelectDevice(this List<M4Line> lines, byte nt)
        {
            foreach (var l in lines)
                foreach (var d in l.Devices)
                    if (d.NT == nt) return d;
            throw new Exception("нет прибора с NT " + nt);
        }
    }
}
