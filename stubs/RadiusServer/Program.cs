// Stand-in for the Radius server: its console start (see BusServer.cs).
using System;
using System.Linq;
using System.Threading;

namespace RadiusServer
{
    static class Program
    {
        /// <summary>
        /// RadiusServer.exe PORT USER:PASSWORD... ADAPTER/LINE=DEVICE...
        /// </summary>
        static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("RadiusServer.exe PORT USER:PASSWORD... ADAPTER/LINE=DEVICE...  (for example 8733 user:secret mk1/0=/tmp/comms/r)");
                return;
            }
            var users = args.Skip(1).Where(a => !a.Contains('=')).Select(a => a.Split(new[] { ':' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            var buses = args.Skip(1).Where(a => a.Contains('=')).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
            var server = new BusServer(int.Parse(args[0]), users, buses, TimeSpan.FromSeconds(2));
            server.Open();
            Console.WriteLine("Radius server stand-in on 127.0.0.1:{0}, buses {1}", args[0], string.Join(", ", buses.Keys));
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
