// Stand-in for the Radius server, the in-house WCF service that shares device buses among its
// users. It listens on 127.0.0.1, logs users on by name and password, and relays each of its buses
// (adapter/line) to a serial device. A bus is one session's for a time slot; the others wait in a
// queue, and a slot that has run out is taken back when someone waits. What the device sends goes
// to the session that had the bus last.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Galsanor.Comms.Radius;

namespace RadiusServer
{
    public class BusServer : ServiceHost
    {
        class Bus
        {
            public string id;
            public SerialPort port;
            public UserSession owner, last;
            public DateTime slotEnd;
            public readonly List<UserSession> queue = new List<UserSession>();
        }

        /// <summary>
        /// How long after its end a slot is taken back: the owner learns of the slot a little later.
        /// </summary>
        static readonly TimeSpan grace = TimeSpan.FromMilliseconds(500);

        internal readonly Dictionary<string, string> users;
        readonly Dictionary<string, Bus> buses = new Dictionary<string, Bus>();
        readonly TimeSpan slot;
        readonly Timer timer;

        /// <summary>
        /// Sessions logged on and not yet off.
        /// </summary>
        public int Sessions { get; private set; }

        /// <param name="users">name: password</param>
        /// <param name="buses">adapter/line: serial device</param>
        public BusServer(int port, Dictionary<string, string> users, Dictionary<string, string> buses, TimeSpan slot)
            : base(typeof(UserSession), new Uri("net.tcp://127.0.0.1:" + port + "/"))
        {
            AddServiceEndpoint(typeof(IUserSession), Helper.Binding(), "");
            this.users = users;
            this.slot = slot;
            foreach (var b in buses)
            {
                var bus = new Bus() { id = b.Key, port = new SerialPort(b.Value, 9600) { ReadTimeout = 500 } };
                bus.port.Open();
                this.buses.Add(b.Key, bus);
                new Thread(() => relay(bus)) { IsBackground = true }.Start();
            }
            timer = new Timer(takeBack, null, 100, 100);
            Closed += (s, e) => stop();
        }

        void stop()
        {
            timer.Dispose();
            foreach (var bus in buses.Values)
                bus.port.Close();
        }

        internal void login()
        {
            lock (buses)
                Sessions++;
        }

        internal void logout(UserSession s)
        {
            lock (buses)
            {
                Sessions--;
                foreach (var bus in buses.Values)
                {
                    bus.queue.Remove(s);
                    if (bus.owner == s)
                        next(bus);
                }
            }
        }

        internal CallResult acquire(UserSession s, string busId, out int queuedPos)
        {
            queuedPos = 0;
            lock (buses)
            {
                Bus bus;
                var err = check(s, busId, out bus);
                if (err != null)
                    return err;
                if (bus.owner == null || bus.owner == s)
                    grant(bus, s);
                else
                {
                    if (!bus.queue.Contains(s))
                        bus.queue.Add(s);
                    queuedPos = bus.queue.IndexOf(s) + 1;
                }
            }
            return new CallResult(ResultCode.S_OK);
        }

        internal CallResult release(UserSession s, string busId)
        {
            lock (buses)
            {
                Bus bus;
                var err = check(s, busId, out bus);
                if (err != null)
                    return err;
                bus.queue.Remove(s);
                if (bus.owner == s)
                    next(bus);
            }
            return new CallResult(ResultCode.S_OK);
        }

        internal CallResult send(UserSession s, string busId, byte[] data)
        {
            lock (buses)
            {
                Bus bus;
                var err = check(s, busId, out bus);
                if (err != null)
                    return err;
                if (bus.owner != s)
                    return new CallResult(bus.owner == null ? ResultCode.S_ERROR_BUS_NOT_ACQUIRED : ResultCode.S_OUT_OF_TURN_ACCESS);
                bus.port.Write(data, 0, data.Length);
            }
            return new CallResult(ResultCode.S_OK);
        }

        CallResult check(UserSession s, string busId, out Bus bus)
        {
            bus = null;
            if (s.callback == null)
                return new CallResult(ResultCode.S_CONNECT_ERROR) { message = "not logged on" };
            return buses.TryGetValue(busId, out bus) ? null : new CallResult(ResultCode.S_ERROR_ADAPTER_ID);
        }

        void grant(Bus bus, UserSession s)
        {
            bool ownerChanged = bus.last != null && bus.last != s;
            bus.owner = bus.last = s;
            bus.slotEnd = DateTime.Now + slot;
            var cb = s.callback;
            ThreadPool.QueueUserWorkItem(_ => call(() => cb.OnTimeslot(bus.id, slot, ownerChanged)));
        }

        /// <summary>
        /// The bus goes to the first in the queue, or stays free.
        /// </summary>
        void next(Bus bus)
        {
            bus.owner = null;
            if (bus.queue.Count > 0)
            {
                var s = bus.queue[0];
                bus.queue.RemoveAt(0);
                grant(bus, s);
            }
        }

        void takeBack(object state)
        {
            lock (buses)
                foreach (var bus in buses.Values)
                    if (bus.owner != null && bus.queue.Count > 0 && DateTime.Now > bus.slotEnd + grace)
                        next(bus);
        }

        void relay(Bus bus)
        {
            var buf = new byte[4096];
            for (;;)
            {
                int n;
                try
                {
                    n = bus.port.Read(buf, 0, buf.Length);
                }
                catch (TimeoutException)
                {
                    continue;
                }
                catch (Exception)
                {
                    return; // closed
                }
                IUserSessionCallback cb;
                lock (buses)
                    cb = bus.last?.callback;
                var data = buf.Take(n).ToArray();
                if (cb != null)
                    call(() => cb.OnData(bus.id, data));
            }
        }

        /// <summary>
        /// A client that is gone is not waited for.
        /// </summary>
        static void call(Action callback)
        {
            try
            {
                callback();
            }
            catch (Exception) { }
        }
    }

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, ConcurrencyMode = ConcurrencyMode.Multiple)]
    class UserSession : IUserSession
    {
        BusServer server;
        internal IUserSessionCallback callback;

        public bool Login(string user, string password, string clientDescription, out string serverVersion)
        {
            server = (BusServer)OperationContext.Current.Host;
            serverVersion = "RadiusServer stand-in " + typeof(BusServer).Assembly.GetName().Version;
            string pw;
            if (!server.users.TryGetValue(user, out pw) || pw != (password ?? ""))
                return false;
            callback = OperationContext.Current.GetCallbackChannel<IUserSessionCallback>();
            server.login();
            return true;
        }

        public void Logout()
        {
            if (callback != null)
                server.logout(this);
            callback = null;
        }

        public CallResult AcquireBus(string busId, out int queuedPos)
        {
            return server.acquire(this, busId, out queuedPos);
        }

        public CallResult ReleaseBus(string busId)
        {
            return server.release(this, busId);
        }

        public CallResult Send(string busId, byte[] data)
        {
            return server.send(this, busId, data);
        }
    }
}
