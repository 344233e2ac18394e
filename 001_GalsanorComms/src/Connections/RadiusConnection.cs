using Galsanor.Comms.Win;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Galsanor.Comms.Connections
{
    /// <summary>
    /// Соединение по протоколу Radius
    /// </summary>
    public class RadiusConnection : Connection
    {
        /// <summary>
        /// адрес+порт сервера, куда подключаем
        /// </summary>
        private string serverHost;
        /// <summary>
        /// Порт подключения
        /// </summary>
        private ushort serverPort;
        /// <summary>
        /// имя пользователя
        /// </summary>
        private string username;
        /// <summary>
        /// Пароль
        /// </summary>
        private string password;
        /// <summary>
        /// ID адаптера к шине
        /// </summary>
        private string adapterId;
        /// <summary>
        /// линия в шине
        /// </summary>
        private int lineId;
        /// <summary>
        /// полный адрес (сервер+адаптер+линия) в формате наших комплексов
        /// </summary>
        public string fullAddr { get; private set; }
        /// <summary>
        /// адрес шины
        /// </summary>
        public string rBusId { get { return string.Format("{0}/{1}", adapterId, lineId); } }

        /// <summary>
        /// Производит развертку строки с параметрами соединения по протоколу Radius
        /// </summary>
        /// <param name="radAddr"></param>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        /// <param name="adapterId"></param>
        /// <param name="adsLine"></param>
        public static void SplitAddr(string radAddr, out string host, out ushort port, out string user, out string password, out string adapterId, out int adsLine)
        {
            var parts = radAddr.Split('/');

            var pHostPort = parts[0].Split(':');
            host = pHostPort[0];
            port = Convert.ToUInt16(pHostPort[1]);

            var pUserPass = parts[1].Split(':');
            user = pUserPass[0];
            if (pUserPass.Length == 2)
                password = pUserPass[1];
            else
                password = null;

            adapterId = parts[2];
            // Convert.ToByte limits the line to 0–255 and throws outside that range.
            adsLine = Convert.ToByte(parts[3]);
        }
        /// <summary>
        /// The password is left out, so CombineAddr output has no password to give back through
        /// SplitAddr.
        /// </summary>
        public static string CombineAddr(string addr, ushort port, string user, string adapterId, int adsLine)
        {
            return string.Format("{0}:{1}/{2}/{3}/{4}", addr, port, user, adapterId, adsLine);
        }
        // synch objects

        /// <summary>
        /// синхронизирование ожидания очереди активного пользователя
        /// </summary>
        private ManualResetEvent tsWaitObj = new ManualResetEvent(false);
        private List<byte> rcvBuf = new List<byte>(2048);            // буфер на прием
        /// <summary>
        /// флаг на то, что есть какие то данные, надо их вернуть вызывающей стороне если она запросит
        /// </summary>
        private ManualResetEvent rcvEvt = new ManualResetEvent(false);   // флаг, сигнализирующий о наличии данных в приемном буфере

        /// <summary>
        /// Серверная сессия с каналом подключения
        /// </summary>
        private RadiusUserSession srvSession;
        /// <summary>
        /// Время конца таймслота разрешенного для работы
        /// </summary>
        private DateTime timeslotEnd;
        /// <summary>
        /// владелец сменился с последнего запроса
        /// </summary>
        private bool mBusOwnerChanged;

        /// <summary>
        /// Создает соединение по протоколу Radius
        /// </summary>
        /// <param name="serverHost">IP-адрес сервера</param>
        /// <param name="serverPort">Порт сервера</param>
        /// <param name="username">Имя пользователя</param>
        /// <param name="password">Пароль (может быть пустым)</param>
        /// <param name="adapterId">Строка с именем адаптера в Radius</param>
        /// <param name="lineId">Номер линии, может быть от [0 - 255]</param>
        public RadiusConnection(int readTimeout, string serverHost, ushort serverPort, string username, string password, string adapterId, int lineId)
            : base(CombineAddr(serverHost, serverPort, username, adapterId, lineId), readTimeout)
        {
            this.serverHost = serverHost;
            this.serverPort = serverPort;
            this.username = username;
            this.password = password;
            this.adapterId = adapterId;
            this.lineId = lineId;
            this.fullAddr = CombineAddr(serverHost, serverPort, username, adapterId, lineId);
        }
        public override void Dispose(bool Disposing)
        {
            InternalClose();
        }
        internal void interpretResult(Radius.CallResult result)
        {
            switch (result.result)
            {
                case Radius.ResultCode.S_CONNECT_ERROR: throw new ECommException(ExcSeverity.Transient, CommError.RadiusError, string.Format("ошибка({0})", result.message));
                case Radius.ResultCode.S_EXCEPTION: throw new Exception(result.message);
                case Radius.ResultCode.S_OK: break;
                case Radius.ResultCode.S_ERROR_ADAPTER_ID: throw new ECommException(ExcSeverity.Suspicious, CommError.RadiusError, "неверный идентификатор адаптера/шины");
                case Radius.ResultCode.S_ERROR_BUS_NOT_ACQUIRED: throw new ECommException(ExcSeverity.Critical, CommError.RadiusError, "шина не затребована");
                case Radius.ResultCode.S_OUT_OF_TURN_ACCESS: throw new ECommException(ExcSeverity.Transient, CommError.RadiusError, "попытка внеочередного доступа к шине");
                case Radius.ResultCode.S_ERROR_BUS_DISABLED: throw new ECommException(ExcSeverity.Fatal, CommError.RadiusError, "шина временно недоступна");
            }
        }

        /// <summary>
        /// Получает таймслот, хранит периуд использования ресурсов (связи)
        /// </summary>
        /// <param name="allowedInterval"></param>
        internal void OnTimeslot(TimeSpan allowedInterval, bool busOwnerChanged)
        {
            // A zero interval means no slot was granted; MinValue marks "no slot" for
            // checkAcquireBus and checkReleaseBus.
            timeslotEnd = allowedInterval.Ticks == 0 ? DateTime.MinValue : DateTime.Now + allowedInterval;
            mBusOwnerChanged = busOwnerChanged;
            // Wakes the writer that is waiting in checkAcquireBus.
            tsWaitObj.Set();
        }

        /// <summary>
        /// Получает данные из-под процедуры приема
        /// </summary>
        /// <param name="data"></param>
        internal void OnData(byte[] data)
        {
            lock (rcvBuf)
            {
                rcvBuf.AddRange(data);
                if (rcvBuf.Count > 0)
                    rcvEvt.Set();
            }
        }

        /// <summary>
        /// Освобождает связь если, например, не осуществлялось обменов длительное время.
        /// </summary>
        /// <param name="ForceRelease"></param>
        public void checkReleaseBus(bool ForceRelease)
        {
            // Does nothing when no slot is held; otherwise the bus is released early only when
            // forced or when the slot has run out.
            if (timeslotEnd != DateTime.MinValue)
            {
                if (ForceRelease || timeslotEnd < DateTime.Now)
                {
                    // Cleared before ReleaseBus so that a failing release still leaves the state
                    // as "no slot".
                    timeslotEnd = DateTime.MinValue;
                    try
                    {
                        srvSession.userSession?.ReleaseBus(rBusId);
                    }
                    catch { }
                }
            }
        }



        /// <summary>
        /// Эта процедура должна вызываться с каждым обращением к связи
        /// </summary>
        private void checkAcquireBus()
        {
            // Each write inside a valid slot skips this; when the slot has expired, the bus is
            // released and then requested again.
            if (DateTime.Now >= timeslotEnd)
            {
                checkReleaseBus(true);
                do
                {
                    tsWaitObj.Reset();
                    int qLen;
                    Radius.CallResult res = srvSession.userSession.AcquireBus(rBusId, out qLen);
                    interpretResult(res);
                    if (qLen > 0)
                        base.Log(LogLevel.Info2, string.Format("ожидание шины, длина очереди {0}", qLen));       // сообщаем, что очередь не пуста

                    // Polls every 100 ms so that a connection that closes while waiting returns
                    // without the bus.
                    do
                    {
                        if (State != ConnectionState.Connected)
                            return;
                    }
                    while (!tsWaitObj.WaitOne(100));
                }
                while (timeslotEnd == DateTime.MinValue);   // the next owner could be cleared bus before we start our waiting

                // When another owner used the bus in between, device state tracking is reset.
                if (mBusOwnerChanged)
                    resetBusStateTracker();
            }
        }

        protected override void InternalOpen(out string connDetails)
        {
            connDetails = null;
            srvSession = RadiusManager.GetServerSession(serverHost, serverPort, username, password, null);
            srvSession.RegisterConnection(this);
            // Output queued before the open is dropped, and so is input left from an earlier open.
            base.PurgeComms(PurgeFlags.Sending | PurgeFlags.Receiving);
        }

        /// <summary>
        ///  Тестирование поддержки протукола Radius в необходимых реквизитах подключения.
        /// </summary>
        /// <param name="address">Адрес</param>
        /// <param name="port">Порт</param>
        /// <param name="user">Имя пользователя</param>
        /// <param name="password">Пароль</param>
        /// <param name="result">Реализация Radius в указанных реквизитах</param>
        /// <returns>false - если есть ошибки в реализации Radius или при подсоединении</returns>
        public static bool TestConnection(string address, int port, string user, string password, out string result)
        {
            try
            {
                RadiusManager.GetServerSession(address, port, user, password, null).Close();
                result = "OK";
                return true;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return false;
            }
        }

        protected override void InternalClose()
        {
            if (srvSession != null)
            {
                // Both events are set to wake any writer waiting for a slot and any reader waiting
                // for data.
                tsWaitObj.Set();
                rcvEvt.Set();
                srvSession.UnregisterConnection(this);
                // A second close (Dispose after Close) must not close the session again: by then it
                // may be a newer one with the same login.
                srvSession = null;
            }
        }

        protected override void onSetReadTimeout(int newTimeout)
        {
            // ничего делать не надо - все параметры читаем непосредственно из свойств
        }

        protected override int InternalRead(byte[] buf, int Start, int MaxLength)
        {
            // The event stays set while the buffer is non-empty; reads take at most MaxLength and
            // leave the rest for the next read.
            if (rcvEvt.WaitOne(ReadTimeout))
            {
                int nBytes;

                lock (rcvBuf)
                {
                    nBytes = rcvBuf.Count;
                    if (nBytes > MaxLength)
                        nBytes = MaxLength;

                    rcvBuf.CopyTo(0, buf, Start, nBytes);
                    rcvBuf.RemoveRange(0, nBytes);
                    if (rcvBuf.Count == 0)
                        rcvEvt.Reset();

                    return nBytes;
                }
            }
            else
                throw new ECommException(ExcSeverity.Transient, CommError.TimeoutRead);
        }

        /// <summary>
        /// The bus slot is checked before every send; the data is copied because Send takes the
        /// whole array.
        /// </summary>
        protected override void InternalWrite(byte[] buf, int Start, int nBytes)
        {
            checkAcquireBus();

            byte[] newBuf = new byte[nBytes];
            Array.Copy(buf, Start, newBuf, 0, nBytes);
            Radius.CallResult res = srvSession.userSession.Send(rBusId, newBuf);
            interpretResult(res);
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            if (what.HasFlag(PurgeFlags.Receiving))
                lock (rcvBuf)
                {
                    rcvBuf.Clear();
                    rcvEvt.Reset();
                }
        }

        protected override bool isConflictingWith(Connection Target)
        {
            // Sharing is decided by the server's time slots, so connections never block each other
            // here.
            return false;   // нет конфликтов на уровне соединения, т.к. место выполнения операции не определяется соединением (конфликтовать может только сервер)
        }
    }
}
