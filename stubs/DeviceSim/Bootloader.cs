// Stand-in for a meter's serial bootloader (see Program.cs): it is powered while the program's port
// is open (the cable stand-in raises DSR then), so that the port's closing and opening again
// stand for the meter powered anew. Once powered, until the program answers, it says its version
// ("L99.05-..." and ACK) once a second; then each record it is sent (':' and the bytes of an
// Intel HEX line) is checked and written into its memory, and acknowledged with ACK (0x06), or
// NACK (0x15) when its checksum is wrong. The first record of a power-up erases the memory; 0xFF
// bytes between records keep the loader waiting.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace DeviceSim
{
    public class Bootloader
    {
        const byte ACK = 0x06, NACK = 0x15;

        /// <summary>
        /// The programmed memory: byte by address
        /// </summary>
        public readonly Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();
        public int Records;
        private readonly SerialPort port;
        private readonly string version;
        private volatile bool answered;

        public Bootloader(string portName, string version)
        {
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One);
            this.version = version;
        }

        public void Start()
        {
            port.Open();
            new Thread(greet) { IsBackground = true }.Start();
            new Thread(serve) { IsBackground = true, Name = "загрузчик " + port.PortName }.Start();
        }

        public void Stop()
        {
            port.Close();
        }

        private void greet()
        {
            byte[] hello = Encoding.ASCII.GetBytes(version + "\x06");
            bool powered = false;
            while (port.IsOpen)
            {
                bool line = port.DsrHolding;
                if (line && !powered)
                {
                    answered = false;
                    Records = 0;
                }
                powered = line;
                if (powered && !answered) port.Write(hello, 0, hello.Length);
                Thread.Sleep(1000);
            }
        }

        private byte next()
        {
            int b = port.ReadByte();
            if (b < 0) throw new System.IO.EndOfStreamException("линия закрыта");
            answered = true;
            return (byte)b;
        }

        private void serve()
        {
            try
            {
                uint upper = 0;
                while (true)
                {
                    if (next() != ':') continue;
                    var rec = new List<byte> { next() };
                    for (int i = 0; i < rec[0] + 4; i++) rec.Add(next());
                    byte sum = 0;
                    foreach (byte b in rec) sum += b;
                    if (sum != 0)
                    {
                        port.Write(new[] { NACK }, 0, 1);
                        continue;
                    }
                    lock (Memory)
                    {
                        if (Records++ == 0)
                        {
                            Memory.Clear();
                            Thread.Sleep(500);
                        }
                        if (rec[3] == 4) upper = (uint)(rec[4] << 24 | rec[5] << 16);
                        if (rec[3] == 0)
                            for (int i = 0; i < rec[0]; i++)
                                Memory[upper + (uint)(rec[1] << 8 | rec[2]) + (uint)i] = rec[4 + i];
                    }
                    port.Write(new[] { ACK }, 0, 1);
                }
            }
            catch (Exception ex)
            {
                if (port.IsOpen) Console.Error.WriteLine("загрузчик " + port.PortName + ": " + ex);
            }
        }
    }
}
