/*
 * Drives a bench instrument over a serial port using a short framed protocol. Each request is a
 * command letter, its argument bytes and CR LF, and each reply is a fixed number of data bytes
 * followed by "OK". Open configures and primes the port, and Open must succeed before any other
 * call works. After that, the public setters and getters turn currents, resistances, frequencies,
 * pulse counts and bit masks into writes and reads of numbered RAM cells. Every framed exchange
 * goes through Cmd, which makes up to three attempts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Sks
{
    public class Sks6
    {
        /// <summary>
        /// The single port object is reused across Open and Close, so Open can be called again with
        /// a different port name.
        /// </summary>
        private System.IO.Ports.SerialPort sp;

        public Sks6()
        {
            sp = new System.IO.Ports.SerialPort();
        }


        public void Open(string portName)
        {
            if (sp.IsOpen)
            {
                sp.Close();
            }
            if (string.IsNullOrWhiteSpace(portName))
                throw new ArgumentException("не задан порт СКС6");
            sp.PortName = portName;
            sp.BaudRate = 2400;
            sp.DataBits = 8;
            sp.Parity = System.IO.Ports.Parity.None;
            sp.StopBits = System.IO.Ports.StopBits.Two;
            sp.DtrEnable = true;
            sp.ReadTimeout = 2000;
            sp.Handshake = System.IO.Ports.Handshake.None;
            sp.Open();

            // Sends a raw read of cell 0 outside Cmd, waits 150 ms and throws away whatever came
            // back. It then repeats the read through Cmd, so a link that does not answer makes
            // Open throw the exchange exception.
            byte[] buf = new byte[] { (byte)'R', 0x00, 0x0d, 0x0a };
            sp.Write(buf, 0, buf.Length);// читаем RAM[0]
            System.Threading.Thread.Sleep(150);
            sp.DiscardInBuffer();
            GetRAM(0);
        }

        public void Close()
        {
            if (sp.IsOpen)
            {
                sp.Close();
            }
        }

        /// <summary>
        /// Read may return fewer bytes than requested, so the loop advances the offset until nBytes
        /// are in. With the 2000 ms ReadTimeout, a silent device throws a timeout, which Cmd treats
        /// as a failed attempt.
        /// </summary>
        private byte[] readBlk(int nBytes)
        {
            byte[] result = new byte[nBytes];
            while (nBytes > 0)
            {
                int n = sp.Read(result, result.Length - nBytes, nBytes);
                nBytes -= n;
            }
            return result;
        }

        private byte[] Cmd(char Cmd, byte[] Args, int RetLength = 0)
        {
            byte[] terminate = { 0x0d, 0x0a };
            List<byte> buf = new List<byte>();
            buf.Add((byte)Cmd);
            buf.AddRange(Args);
            buf.AddRange(terminate);
            // For example, GetRAM passes RetLength 1, so three bytes are read: one data byte and
            // then "OK". The acknowledgement check ignores case.
            int replyLength = RetLength + 2;
            Exception lastEx = null;
            for (int nAttempt = 0; nAttempt < 3; nAttempt++)
            {
                try
                {

                    sp.Write(buf.ToArray(), 0, buf.Count);
                    byte[] reply = readBlk(replyLength);
                    if (Encoding.ASCII.GetString(reply, reply.Length - 2, 2).ToUpper() != "OK")
                        throw new Exception(@"нет подтверждения");
                    byte[] result = new byte[RetLength];
                    Array.Copy(reply, result, RetLength);
                    return result;
                }
                catch (Exception ex)
                {
                    lastEx = ex;
                    // Clears pending output, then waits 200 ms so late reply bytes can arrive
                    // before the input buffer is cleared. This keeps the next attempt from reading
                    // the tail of the previous reply.
                    sp.DiscardOutBuffer();
                    System.Threading.Thread.Sleep(200);
                    sp.DiscardInBuffer();
                }
            }
            
            // Only the message of the last of the three failures is kept.
            throw new Exception("Ошибка обмена со стендом СКС6: " + lastEx.Message);
        }

        public void SwitchFNMode(FNMode mode)
        {
            Cmd('P', new byte[] { (byte)mode }, 0);
        }

        private void SetRAM(int Addr, int Value)
        {
            // Both the address and the value are truncated to one byte.
            Cmd('W', new byte[] { (byte)Addr, (byte)Value }, 0);
        }

        private byte GetRAM(int Addr)
        {
            return Cmd('R', new byte[] { (byte)Addr }, 1)[0];
        }

        public static readonly double[] I_Values = new double[] { 0.025, 1.0, 2.5, 4.0, 5.0, 10.0, 15.0, 20.0 };
        /// <summary>
        /// Current must equal a table entry exactly, and its index goes to cell 96+Channel. For
        /// example, channel 2 at 4.0 writes 3 to cell 98.
        /// </summary>
        public void Set_I(int Channel, double Current)
        {
            if (Channel > 3)
                throw new Exception("неверный номер канала меры I:" + Channel.ToString());
            for (int i = 0; i < I_Values.Length; i++)
            {
                if (I_Values[i] == Current)
                {
                    SetRAM(96 + Channel, i);
                    return;
                }
            }
            throw new Exception("Значение " + Current.ToString() + " не найдено в списке величин токов СКС6");
        }


        public static readonly double[] R_Values = new double[] { 51, 79.7, 95.1, 110.4, 125.8, 141.2, 232, 673.3 };
        public void Set_R(double Resistance)
        {
            // Exact double comparison, so the value must be passed exactly as it appears in
            // R_Values. The index is written to cell 100.
            for (byte i = 0; i < R_Values.Length; i++)
            {
                if (R_Values[i] == Resistance)
                {
                    SetRAM(100, i);
                    return;
                }
            }
            throw new Exception("Значение " + Resistance.ToString() + " не найдено в списке величин сопротивлений СКС6");
        }


        public void Set_Switches(byte mask)
        {
            // Only the low four bits are kept. Set_DO writes the same cell 105 with the same mask.
            SetRAM(105, mask & 0x0f);
        }

        public static readonly double[] F_Values = new double[] { 10000, 5000, 2500, 1250, 625, 312.5, 156.25, 78.125, 39.0625, 19.53125, 9.765625, 4.882812, 2.441405, 1.220703, 0.610351, 0.305175 };
        /// <param name="Channel">Канал 0 или 1</param>
        public void Set_F(int Channel, double Frequency)
        {
            if (Channel > 1)
                throw new Exception("неверный номер канала меры F:" + Channel.ToString());
            // The code is a one-hot bit. Each table entry that fails the ±5% window shifts it
            // left. For example, 2500 matches index 2, giving Fcode 4. With no match it shifts 16
            // times to 0x10000, which exceeds 0x8000 and throws.
            int Fcode = 1;
            for (int i = 0; i < F_Values.Length; i++)
            {
                if (Frequency >= (F_Values[i] - (F_Values[i] * 0.05))
                    && Frequency <= (F_Values[i] + (F_Values[i] * 0.05)))
                    break;
                Fcode = Fcode << 1;
            }
            if (Fcode > 0x8000)
                throw new Exception("Значение " + Frequency.ToString() + " не найдено в списке частот СКС6");
            SwitchFNMode(FNMode.F);
            // The low byte goes to cell 101+2*Channel and the high byte to the next cell. Channel
            // 1 uses cells 103 and 104.
            SetRAM(101 + Channel * 2, Fcode & 0xFF);
            SetRAM(102 + Channel * 2, Fcode >> 8 & 0xFF);
        }


        public void Set_DO(byte mask)
        {
            SetRAM(105, mask & 0x0f);
        }

        public void Setup_N(int Channel, int PulseCount, int PulseParams)
        {
            if (Channel > 1)
                throw new ArgumentException("неверный номер канала меры N:" + Channel.ToString());
            if (PulseCount < 0 || PulseCount > 0xFFFF)
                throw new ArgumentException("недопустимое значение количества импульсов меры N: " + PulseCount.ToString());
            if (PulseParams < 0 || PulseParams > 0xFFFF)
                throw new ArgumentException("недопустимое значение слова управления меры N: " + PulseParams.ToString());
            SwitchFNMode(FNMode.N);
            // The count goes to cells 106/107 for channel 0 or 108/109 for channel 1. The control
            // word goes to the same cells that Set_F uses for the frequency code.
            SetRAM(106 + Channel * 2, PulseCount & 0xFF);
            SetRAM(107 + Channel * 2, PulseCount >> 8 & 0xFF);
            SetRAM(101 + Channel * 2, PulseParams & 0xFF);
            SetRAM(102 + Channel * 2, PulseParams >> 8 & 0xFF);
        }

        public void Start_N()
        {
            // Argument 1 starts pulse output and 0 stops it.
            Cmd('C', new byte[] { 1 }, 0);
        }
        public void Stop_N()
        {
            Cmd('C', new byte[] { 0 }, 0);
        }

        public int Get_N(int Channel)
        {
            if (Channel > 1)
                throw new Exception("неверный номер канала меры N:" + Channel.ToString());
            // The counter is read from cells 120/121 for channel 0 or 122/123 for channel 1, with
            // the high byte in the odd cell.
            byte hi = GetRAM(121 + Channel * 2);
            byte lo = GetRAM(120 + Channel * 2);
            return (hi << 8 | lo);
        }

        public double Get_T()
        {
            // The five bytes are four packed BCD bytes, high nibble first, holding eight digits,
            // followed by a scale byte. A scale of 2 divides by 1000 and any other value by
            // 100000. For example, 00 01 23 45 with scale 2 gives 12345/1000 = 12.345.
            byte[] buf = Cmd('T', new byte[] { }, 5);
            int mils = buf[4] == 2 ? 1000 : 100000;
            return (((buf[0] >> 4) * 10000000 + (buf[0] & 0xF) * 1000000 + (buf[1] >> 4) * 100000 + (buf[1] & 0xF) * 10000 +
                (buf[2] >> 4) * 1000 + (buf[2] & 0xF) * 100 + (buf[3] >> 4) * 10 + (buf[3] & 0xF))) / (double)mils;
        }

        public int Get_DI()
        {
            // The input word is read with its high byte from cell 119 and its low byte from cell
            // 118.
            byte hi = GetRAM(119);
            byte lo = GetRAM(118);
            return (hi << 8 | lo);
        }
    }
}
