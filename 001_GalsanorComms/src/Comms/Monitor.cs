using System;
using System.Collections.Generic;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms
{
    /// <summary>
    /// Общий для процесса монитор обмена: соединения регистрируются в нём при создании и
    /// сообщают ему о каждом событии (открытие, передача, приём, ошибка).
    /// </summary>
    public class Monitor
    {
        public static Monitor Instance { get; } = new Monitor();

        /// <summary>
        /// Вызывается в потоке соединения.
        /// </summary>
        public event Action<Connection, Connection.MonitorEvent> MonitorEvent;

        readonly List<Connection> connections = new List<Connection>();

        Monitor() { }

        public Connection[] GetConnections()
        {
            lock (connections)
                return connections.ToArray();
        }

        internal void Register(Connection conn)
        {
            lock (connections)
                connections.Add(conn);
        }

        internal void Unregister(Connection conn)
        {
            lock (connections)
                connections.Remove(conn);
        }

        internal void Raise(Connection sender, Connection.MonitorEvent evt)
        {
            MonitorEvent?.Invoke(sender, evt);
        }
    }
}
