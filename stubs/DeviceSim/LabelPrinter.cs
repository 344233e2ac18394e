// Stand-in for the G5xx label printer on the network: it listens on a TCP port of 127.0.0.1 only and
// keeps, as one text (cp1251) per connection, the printer commands that it is sent; it prints nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceSim
{
    public class LabelPrinter
    {
        /// <summary>
        /// What each connection sent, in the order the connections closed
        /// </summary>
        public readonly List<string> Received = new List<string>();
        public event Action<string> Printed;
        private readonly TcpListener listener;

        public LabelPrinter(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public void Start()
        {
            listener.Start();
            new Thread(accept) { IsBackground = true, Name = "G5xx" }.Start();
        }

        public void Stop()
        {
            listener.Stop();
        }

        private void accept()
        {
            try
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    new Thread(() => receive(c)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
        }

        private void receive(TcpClient c)
        {
            var data = new MemoryStream();
            using (c)
                try { c.GetStream().CopyTo(data); } catch (IOException) { }
            if (data.Length == 0) return;
            string text = Encoding.GetEncoding(1251).GetString(data.ToArray());
            lock (Received) Received.Add(text);
            Printed?.Invoke(text);
        }
    }
}
