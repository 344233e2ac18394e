/*
 * Command-line demo that opens one connection and sends it the bytes given as hex arguments. The
 * connection is a serial port, a modem or a Radius bus line, chosen by the first argument, and the
 * reply is printed while a monitor window shows the traffic. Main parses the arguments, builds the
 * connection with connection() and routes every global Monitor event into the form. It starts
 * exchange on a background thread only once the form is shown, so the monitor is on screen before
 * any byte goes out. The connection is disposed when the window closes and Application.Run
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Win;

namespace CommsExample
{
    /// <summary>
    /// CommsExample.exe ПОРТ [байты в hex...]: открывает порт (9600 8N1), показывает монитор обмена,
    /// посылает байты и показывает ответ. Вместо порта - модем (modem МОДЕМ НОМЕР) или шина сервера
    /// Radius (radius хост:порт/пользователь:пароль/адаптер/линия).
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            // && binds tighter than ||, so each "modem"/"radius" test and its argument count form
            // one condition: modem needs a modem and a number, radius needs the address.
            if (args.Length == 0 || args[0] == "modem" && args.Length < 3 || args[0] == "radius" && args.Length < 2)
            {
                Console.Error.WriteLine("CommsExample.exe ПОРТ | modem МОДЕМ НОМЕР | radius хост:порт/пользователь:пароль/адаптер/линия [байты в hex, например 10 FF 3F C1 16]");
                return;
            }
            // Number of leading connection arguments; for "COM1 10 FF 3F" skip is 1 and request
            // becomes {0x10, 0xFF, 0x3F}. A non-hex token makes byte.Parse throw before any window
            // opens.
            int skip = args[0] == "modem" ? 3 : args[0] == "radius" ? 2 : 1;
            byte[] request = args.Skip(skip).Select(s => byte.Parse(s, NumberStyles.HexNumber)).ToArray();
            var form = new MonitorForm();
            Galsanor.Comms.Monitor.Instance.MonitorEvent += (c, e) => form.AddEvent(e);
            using (var conn = connection(args))
            {
                // Background thread, so a read still waiting for data does not keep the process
                // alive after the window is closed.
                form.Shown += (s, e) => new Thread(() => exchange(conn, request)) { IsBackground = true }.Start();
                Application.Run(form);
            }
        }

        static Connection connection(string[] args)
        {
            if (args[0] == "modem")
                return new ModemConnection(2000, args[1], args[2]);
            if (args[0] != "radius")
                return new SerialPortConnection(2000, args[0], BaudRate.b9600, StopBits.One);
            string host, user, password, adapterId;
            ushort port;
            int line;
            RadiusConnection.SplitAddr(args[1], out host, out port, out user, out password, out adapterId, out line);
            return new RadiusConnection(2000, host, port, user, password, adapterId, line);
        }

        static void exchange(Connection conn, byte[] request)
        {
            try
            {
                conn.Open();
                conn.Write(request, 0, request.Length);
                var reply = new List<byte>();
                var buf = new byte[256];
                // The first bytes may take up to ReadTimeout; the reply ends when nothing more comes
                // for 200 ms.
                try
                {
                    // The loop ends only through an exception from Read. With bytes already
                    // received it is swallowed by the filter below; with none it reaches the outer
                    // catch and is printed as an error.
                    for (;;)
                    {
                        // Only the first n bytes of buf are new, hence Take(n).
                        int n = conn.Read(buf, 0, buf.Length);
                        reply.AddRange(buf.Take(n));
                        conn.ReadTimeout = 200;
                    }
                }
                catch (ECommException) when (reply.Count > 0) { }
                // BitConverter gives "10-FF-3F"; replacing the dashes prints "10 FF 3F".
                Console.WriteLine("ответ: " + BitConverter.ToString(reply.ToArray()).Replace('-', ' '));
            }
            catch (Exception ex)
            {
                // Any failure lands here, from Open, Write, or a timeout before the first byte.
                Console.WriteLine("ошибка: " + ex.Message);
            }
        }
    }
}
