// Stand-in for the СКС-6 signal stand (see Program.cs): a serial device at 2400 8N2 taking
// "letter, argument bytes, CR LF" commands and answering with its data bytes and "OK" (R addr:
// one RAM byte; W addr value; P mode; C 1/0: start/stop the pulse packs; T: five bytes). Its RAM
// holds the measures the program sets: current codes at 96-99, the resistance code at 100, the
// frequency codes (one bit per table entry) or the pulse words at 101-104, the output nibble at
// 105, the pulse counts at 106-109, the inputs at 118-119 and the pulse counters at 120-123.
// What it feeds the meters is read through Bench by the meters' measured tags.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace DeviceSim
{
    public class Sks6Stand
    {
        static readonly double[] I_mA = { 0.025, 1.0, 2.5, 4.0, 5.0, 10.0, 15.0, 20.0 };
        static readonly double[] R_Ohm = { 51, 79.7, 95.1, 110.4, 125.8, 141.2, 232, 673.3 };
        /// <summary>
        /// Pulses a second of a running pulse pack
        /// </summary>
        const int PULSE_RATE = 2000;

        public readonly byte[] Ram = new byte[256];
        public bool PulseMode;
        private DateTime pulsesStarted = DateTime.MaxValue, pulsesStopped = DateTime.MaxValue;
        private readonly SerialPort port;

        public Sks6Stand(string portName)
        {
            port = new SerialPort(portName, 2400, Parity.None, 8, StopBits.Two);
            Bench.Stand = this;
        }

        public double Frequency(int channel)
        {
            int code = Ram[101 + channel * 2] | Ram[102 + channel * 2] << 8;
            for (int i = 0; i < 16; i++)
                if (!PulseMode && code == 1 << i) return 10000.0 / (1 << i);
            return 0;
        }

        public double Current(int channel)
        {
            return I_mA[Ram[96 + channel] % I_mA.Length];
        }

        public double Resistance
        {
            get { return R_Ohm[Ram[100] % R_Ohm.Length]; }
        }

        /// <summary>
        /// Pulses given out on a channel since the packs started, up to the pack's count
        /// </summary>
        public int Pulses(int channel)
        {
            int count = Ram[106 + channel * 2] | Ram[107 + channel * 2] << 8;
            double elapsed = ((DateTime.Now < pulsesStopped ? DateTime.Now : pulsesStopped) - pulsesStarted).TotalSeconds;
            return elapsed <= 0 ? 0 : (int)Math.Min(count, elapsed * PULSE_RATE);
        }

        public void Start()
        {
            port.Open();
            new Thread(serve) { IsBackground = true, Name = "СКС-6 " + port.PortName }.Start();
        }

        public void Stop()
        {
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
                    char cmd = (char)next();
                    int nargs = cmd == 'W' ? 2 : cmd == 'T' ? 0 : 1;
                    if ("RWPCT".IndexOf(cmd) < 0) continue;
                    var args = new byte[nargs];
                    for (int i = 0; i < nargs; i++) args[i] = next();
                    if (next() != 0x0d || next() != 0x0a) continue;
                    var reply = new List<byte>();
                    lock (Ram)
                    {
                        switch (cmd)
                        {
                            case 'R':
                                for (int ch = 0; ch < 2; ch++)
                                {
                                    Ram[120 + ch * 2] = (byte)Pulses(ch);
                                    Ram[121 + ch * 2] = (byte)(Pulses(ch) >> 8);
                                }
                                Ram[118] = (byte)Bench.Inputs;
                                Ram[119] = (byte)(Bench.Inputs >> 8);
                                reply.Add(Ram[args[0]]);
                                break;
                            case 'W': Ram[args[0]] = args[1]; break;
                            case 'P': PulseMode = args[0] == 1; break;
                            case 'C':
                                // stopped packs keep their counters
                                if (args[0] == 1) { pulsesStarted = DateTime.Now; pulsesStopped = DateTime.MaxValue; }
                                else pulsesStopped = DateTime.Now;
                                break;
                            case 'T': reply.AddRange(new byte[] { 0, 0, 0, 0, 2 }); break;
                        }
                    }
                    reply.AddRange(Encoding.ASCII.GetBytes("OK"));
                    port.Write(reply.ToArray(), 0, reply.Count);
                }
            }
            catch (Exception ex)
            {
                if (port.IsOpen) Console.Error.WriteLine("СКС-6 " + port.PortName + ": " + ex);
            }
        }
    }

    /// <summary>
    /// What the stand feeds the meters and what the meters' outputs feed the stand's inputs.
    /// </summary>
    public static class Bench
    {
        public static Sks6Stand Stand;
        /// <summary>
        /// The stand's digital inputs, driven by the meters' outputs
        /// </summary>
        public static int Inputs;

        /// <summary>
        /// A measure the stand gives out: F0, F1 (Hz), I0..I3 (mA), R (Ohm), N0, N1 (pulses)
        /// </summary>
        public static float Measure(string name)
        {
            if (Stand == null) return 0;
            int ch = name.Length > 1 ? name[1] - '0' : 0;
            switch (name[0])
            {
                case 'F': return (float)Stand.Frequency(ch);
                case 'I': return (float)Stand.Current(ch);
                case 'R': return (float)Stand.Resistance;
                case 'N': return Stand.Pulses(ch);
                default: throw new Exception("неизвестная мера стенда: " + name);
            }
        }
    }
}
