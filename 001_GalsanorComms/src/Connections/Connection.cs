using System;
using System.ComponentModel;
using System.Threading;

namespace Galsanor.Comms.Connections
{
    public enum ConnectionState
    {
        Disconnected,
        Connecting,
        Connected
    }

    [Flags]
    public enum PurgeFlags
    {
        Sending = 1,
        Receiving = 2
    }

    /// <summary>
    /// Канал связи с прибором. Открытие, закрытие, чтение и запись идут через Internal*-методы
    /// наследника; здесь ведётся State и о каждом событии сообщается монитору обмена.
    /// </summary>
    public abstract class Connection : IDisposable
    {
        public enum MonitorEventType
        {
            [Description("прочее")]
            Other,
            [Description("приём")]
            exchangeIn,
            [Description("передача")]
            exchangeOut,
            [Description("таймслот")]
            timeslot,
            [Description("ошибка")]
            error,
            [Description("состояние")]
            status
        }

        /// <summary>
        /// Событие монитора обмена; сохраняется в файл .mevt через XmlSerializer.
        /// </summary>
        public class MonitorEvent
        {
            public DateTime timestamp;
            public MonitorEventType evtType;
            public string address;
            public byte[] data;
            public string info;

            public MonitorEvent Clone()
            {
                return (MonitorEvent)MemberwiseClone();
            }
        }

        /// <summary>
        /// Адрес соединения (имя порта и т.п.), как он показывается в мониторе.
        /// </summary>
        public string address { get; }

        public ConnectionState State { get; private set; }

        /// <summary>
        /// Устанавливается, когда запрошено закрытие: открытие, ждущее соединения, прерывается.
        /// </summary>
        protected readonly ManualResetEvent closingEvent = new ManualResetEvent(false);

        int readTimeout;

        /// <summary>
        /// Таймаут чтения, мс: чтение, не получившее за это время ни байта, завершается
        /// ECommException(Transient, TimeoutRead).
        /// </summary>
        public int ReadTimeout
        {
            get { return readTimeout; }
            set
            {
                readTimeout = value;
                onSetReadTimeout(value);
            }
        }

        protected Connection(string address, int readTimeout)
        {
            this.address = address;
            this.readTimeout = readTimeout;
            Monitor.Instance.Register(this);
        }

        /// <summary>
        /// Имя занимаемого ресурса (порта, модема).
        /// </summary>
        public virtual string ResourceName
        {
            get { return address; }
        }

        public void Open()
        {
            if (State != ConnectionState.Disconnected)
                return;
            // Only connections of the same class can hold the same resource; the overrides
            // rely on it when they cast.
            foreach (var c in Monitor.Instance.GetConnections())
                if (c != this && c.State != ConnectionState.Disconnected && c.GetType() == GetType() && c.isConflictingWith(this))
                    throw new ECommException(ExcSeverity.Critical, CommError.OpenFail, string.Format("{0} занят другим соединением", ResourceName));

            closingEvent.Reset();
            State = ConnectionState.Connecting;
            string details;
            try
            {
                InternalOpen(out details);
            }
            catch (Exception ex)
            {
                State = ConnectionState.Disconnected;
                Mon(MonitorEventType.error, null, ex.Message);
                throw;
            }
            State = ConnectionState.Connected;
            Mon(MonitorEventType.status, null, "соединение открыто" + (details == null ? "" : ": " + details));
        }

        public void Close()
        {
            if (State == ConnectionState.Disconnected)
                return;
            closingEvent.Set();
            try
            {
                InternalClose();
            }
            finally
            {
                State = ConnectionState.Disconnected;
                Mon(MonitorEventType.status, null, "соединение закрыто");
            }
        }

        /// <summary>
        /// Читает то, что пришло (не более maxLength байт), ожидая первый байт не дольше ReadTimeout.
        /// </summary>
        public int Read(byte[] buf, int start, int maxLength)
        {
            int n;
            try
            {
                n = InternalRead(buf, start, maxLength);
            }
            catch (Exception ex)
            {
                Mon(MonitorEventType.error, null, ex.Message);
                throw;
            }
            Mon(MonitorEventType.exchangeIn, copy(buf, start, n), null);
            return n;
        }

        public void Write(byte[] buf, int start, int n)
        {
            Mon(MonitorEventType.exchangeOut, copy(buf, start, n), null);
            try
            {
                InternalWrite(buf, start, n);
            }
            catch (Exception ex)
            {
                Mon(MonitorEventType.error, null, ex.Message);
                throw;
            }
        }

        public void PurgeComms(PurgeFlags what)
        {
            InternalPurgeComms(what);
        }

        public void Dispose()
        {
            Close();
            Dispose(true);
            Monitor.Instance.Unregister(this);
        }

        public virtual void Dispose(bool disposing)
        {
        }

        static byte[] copy(byte[] buf, int start, int n)
        {
            var data = new byte[n];
            Array.Copy(buf, start, data, 0, n);
            return data;
        }

        /// <summary>
        /// Сообщает монитору обмена о событии этого соединения.
        /// </summary>
        protected void Mon(MonitorEventType type, byte[] data, string info)
        {
            Monitor.Instance.Raise(this, new MonitorEvent() { timestamp = DateTime.Now, evtType = type, address = address, data = data, info = info });
        }

        /// <summary>
        /// Запись в журнал соединения; журнал - монитор обмена.
        /// </summary>
        internal void Log(LogLevel level, string text, object extra = null)
        {
            Mon(MonitorEventType.Other, null, extra == null ? text : text + ": " + extra);
        }

        /// <summary>
        /// Шиной пользовался другой клиент: состояние приборов на ней могло измениться.
        /// </summary>
        protected void resetBusStateTracker()
        {
            Mon(MonitorEventType.status, null, "шиной пользовался другой клиент");
        }

        protected abstract void InternalOpen(out string connDetails);
        protected abstract void InternalClose();
        protected abstract void onSetReadTimeout(int newTimeout);
        protected abstract int InternalRead(byte[] buf, int start, int maxLength);
        protected abstract void InternalWrite(byte[] buf, int start, int n);
        protected abstract void InternalPurgeComms(PurgeFlags what);
        /// <summary>
        /// Занимают ли два соединения одного класса один и тот же ресурс.
        /// </summary>
        protected abstract bool isConflictingWith(Connection target);
    }
}
