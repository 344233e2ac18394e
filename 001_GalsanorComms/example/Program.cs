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
    /// посылает байты и показывает ответ.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("CommsExample.exe ПОРТ [байты в hex, например 10 FF 3F C1 16]");
                return;
            }
            byte[] request = args.Skip(1).Select(s => byte.Parse(s, NumberStyles.HexNumber)).ToArray();
            var form = new MonitorForm();
            Galsanor.Comms.Monitor.Instance.MonitorEvent += (c, e) => form.AddEvent(e);
            using (var conn = new SerialPortConnection(2000, args[0], BaudRate.b9600, StopBits.One))
            {
                form.Shown += (s, e) => new Thread(() => exchange(conn, request)) { IsBackground = true }.Start();
                Application.Run(form);
            }
        }

        static void exchange(SerialPortConnection conn, byte[] request)
        {
            try
            {
                conn.Open();
                conn.Write(request, 0, request.Length);
                var reply = new List<byte>();
                var buf = new byte[256];
                // The first bytes may take up to ReadTimeout; the reply ends when nothing more comes.
                do
                {
                    int n = conn.Read(buf, 0, buf.Length);
                    reply.AddRange(buf.Take(n));
                    Thread.Sleep(200);
                }
                while (conn.port.BytesToRead > 0);
                Console.WriteLine("ответ: " + BitConverter.ToString(reply.ToArray()).Replace('-', ' '));
            }
            catch (Exception ex)
            {
                Console.WriteLine("ошибка: " + ex.Message);
            }
        }
    }
}
