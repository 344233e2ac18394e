/*
 * Dials a phone number through the TAPI line of a named modem, waits up to three minutes for the
 * call to connect or end, and then attaches the inherited serial port to the call's comm handle so
 * that reads and writes go through it like a COM port. InternalOpen opens the line, subscribes
 * OnCallStateChanged and places the call, then waits on closingEvent or callCompleted. The handler
 * runs under a lock, records the disconnect mode, whose setter builds DisconnectReason, and
 * signals callCompleted. When the modem has logging on, its log file is emptied before dialing and
 * read back afterwards, either to get the CONNECT line as connection details or to attach it to
 * the error. Failures in open, write, purge and most reads run InternalClose, which closes the
 * port, drops the call and closes the line; port parameters cannot be changed here.
 */
using JulMar.Atapi;
using Galsanor.Comms.Win;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Galsanor.Comms.Connections
{
    /// <summary>
    /// Соединение с портом. TAPI API используется для коммутации (дозвона) и по установке соединения работает как со связанным Com-портом (через Serial-Поток) на котором образовалось соединение.
    /// Для работы требуется настройка TAPI-модема.
    /// </summary>
    public class ModemConnection : SerialPortExConnection
    {
        /// <summary>
        /// Объект линии коммутации. Получается из объекта Modem, которое хранит все объекты ЛК для конкретной линии (ЛК - линия коммутации). ЛК кроме всего прочего хранит Com-порт в свойстве name,
        /// который имеет, например, вид 'COM3'
        /// </summary>
        private TapiLine activeLine;
        /// <summary>
        /// Объект, который будет инициировать звонок через модем. Создается из активной линии ЛК и инициализируется номером телефона собеседника.
        /// </summary>
        private TapiCall activeCall;

        /// <summary>
        /// Модем, через который производится исходящий звонок.
        /// </summary>
        public readonly string ModemName;
        /// <summary>
        /// Вызываемый номер. Целевой телефон, на котором слушают модем и осуществляется соединение  с device на тестируемом железе и первоначальный дозвон.
        /// </summary>
        public readonly string PhoneNumber;
        /// <summary>
        /// Returning false marks the BaudRate setter, SetStopBits and SetParams as unusable: all
        /// three throw in this class.
        /// </summary>
        public override bool CanChangeBaudrate
        {
            get
            {
                // скорость нельзя поменять, потому что:
                // 1) скорость в пределах GSM-соединения не важна
                // 2) изменить скорость без нарушения соединения проблематично, поскольку соединение через GSM монолитно 
                // 3) если надо разобраться почему не идет скорость (что запретили и т.п.) , надо закрывать всё и заново открывать - начинать, т.е. должен работать AssuredOpen (всё пересоздаётся полностью)
                return false;
            }
        }

        public override BaudRate BaudRate
        {
            // The rate is read from the attached port; any integer converts to BaudRate, even one
            // with no named member.
            get { return (BaudRate)port.BaudRate; }
            set
            {
                // сюда не должны попадать - из-за свойства CanChangeBaudrate
                throw new Exception("modem port parameters should not be changed");
            }
        }
        public override void SetStopBits(StopBits stopBits)
        {
            // сюда не должны попадать - из-за свойства CanChangeBaudrate
            throw new Exception("modem port parameters should not be changed");
        }

        public override void SetParams(BaudRate baudRate, int DataBits, StopBits StopBits, Parity Parity)
        {
            // сюда не должны попадать - из-за свойства CanChangeBaudrate
            throw new Exception("modem port parameters should not be changed");
        }

        // synch objects
        private ManualResetEvent callCompleted = new ManualResetEvent(false);

        // state variables
        private DisconnectModes[] commonDiscReasons = new[] { DisconnectModes.Busy, DisconnectModes.NoAnswer, DisconnectModes.NoDialtone };

        // other variables
        private object sync = new object();


        /// <summary>
        /// Создает подключение через модем.
        /// </summary>
        /// <param name="modemName"></param>
        /// <param name="phoneNumber"></param>
        public ModemConnection(int readTimeout, string modemName, string phoneNumber)
            : base(phoneNumber, readTimeout)
        {
            // The base constructor has already run with phoneNumber as the address; these checks
            // then throw ArgumentException for a null or empty modem name or number.
            if (string.IsNullOrEmpty(modemName))
                throw new System.ArgumentException("не задано имя модема");

            if (string.IsNullOrEmpty(phoneNumber))
                throw new System.ArgumentException("не задан номер телефона");

            ModemName = modemName;
            PhoneNumber = phoneNumber;
        }

        public override string ResourceName
        {
            get
            {
                // Reports the modem name rather than the port name the base class would give;
                // isConflictingWith also compares modem names.
                return ModemName;
            }
        }

        #region Тестовое интегрированное средство диагностики -
        /// <summary>
        /// Создает запись лога лога работы модема
        /// </summary>
        /// <returns></returns>
        string getTapiLog(Win.Modem m)
        {
            // Runs only when the modem has logging on and a log file set; the file is opened with
            // FileShare.ReadWrite so it can be read while another handle may still be writing it,
            // and it is decoded as UTF-16; any error yields null.
            if (m.LoggingEnabled && !string.IsNullOrEmpty(m.LogFile))
                try
                {
                    using (FileStream fs = new FileStream(m.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader sr = new StreamReader(fs, Encoding.Unicode))
                        {
                            string log = sr.ReadToEnd();
                            // Text up to and including the line holding " - Opening Modem" is cut
                            // off: "a\r\nb - Opening Modem\r\nc" becomes "c". Without the marker,
                            // or without a newline after it, the whole log is kept.
                            int skipLineIdx = log.IndexOf(" - Opening Modem");
                            if (skipLineIdx >= 0)
                                skipLineIdx = log.IndexOf(Environment.NewLine, skipLineIdx);
                            if (skipLineIdx >= 0)
                                log = log.Substring(skipLineIdx + Environment.NewLine.Length);

                            return ">>> протокол работы TAPI: >>>\r\n" + log;
                        }
                    }
                }
                catch
                { }

            return null;
        }

        /// <summary>
        /// Case-insensitive search for the first line containing text; lineIdx gets its index and
        /// the line is returned, or -1 and null when no line matches or the array is empty.
        /// </summary>
        string findLine(string[] tapiLog, string text, out int lineIdx)
        {
            lineIdx = 0;
            while (lineIdx < tapiLog.Length)
            {
                var line = tapiLog[lineIdx];
                if (line.ToLower().Contains(text.ToLower()))
                    return line;

                lineIdx++;
            }

            lineIdx = -1;
            return null;
        }

        /// <summary>
        /// Returns the text after the first " - ", so "x - CONNECT" gives "CONNECT"; null comes
        /// back for a null line, a line without the separator, or one where it starts at index 0.
        /// </summary>
        string getMsgPart(string line)
        {
            string patt = " - ";
            if (line == null)
                return null;

            int pattIdx = line.IndexOf(patt);
            if (pattIdx > 0)
                return line.Substring(pattIdx + patt.Length);

            return null;
        }



        #endregion


        /// <summary>
        /// Причина разрыва соединения (в человеко-понятном формате)
        /// </summary>
        public string DisconnectReason
        {
            // Set by describeDisconnect through the DisconnectMode setter and cleared at the start
            // of InternalOpen.
            get;
            private set;
        }

        protected override void InternalOpen(out string connDetails)
        {
            connDetails = null;
            // Reset before dialing so that a reason left from an earlier call is not reported for
            // this one.
            // The mode is reset first: its setter writes a reason, which is then cleared.
            DisconnectMode = DisconnectModes.Unknown;
            DisconnectReason = null;

            // найти модем 
            var modem = Galsanor.Comms.Win.ModemManager.Instance.GetModemByName(ModemName);
            // An unknown or absent modem is reported as a Critical ECommException before any line
            // is touched.
            if (modem == null)
                throw new Galsanor.Comms.ECommException(ExcSeverity.Critical, CommError.RadiusError, string.Format("модем \"{0}\" отключен или не установлен", ModemName));

            // Stored before opening so that InternalClose, called from the catch below, can close
            // it.
            activeLine = modem.Line;

            if (modem.LoggingEnabled && !string.IsNullOrEmpty(modem.LogFile))
                try
                {
                    // Emptying the log means that getTapiLog later returns only this call's
                    // records; a failure to empty it is ignored.
                    System.IO.File.WriteAllBytes(modem.LogFile, new byte[0]);   // сбрасываем лог
                }
                catch { }

            // The line is opened for data-modem calls and the handler attached; InternalClose
            // closes the line and removes the handler.
            activeLine.Open(MediaModes.DataModem);
            activeLine.CallStateChanged += OnCallStateChanged;

            try
            {
                MakeCallParams mcp = new MakeCallParams();
                mcp.MediaMode = MediaModes.DataModem;
                // Reset before MakeCall so a signal left from an earlier call cannot end the wait
                // at once, and so the handler can signal as soon as the new call starts changing
                // state.
                callCompleted.Reset();
                // TranslateNumber applies the line's dialing rules, and only its dialable form is
                // passed to MakeCall.
                NumberInfo ni = activeLine.TranslateNumber(PhoneNumber, TranslationOptions.None);
                activeCall = activeLine.MakeCall(ni.DialableNumber, null, mcp);
                if (activeCall == null)
                    throw new Exception("ошибка вызова");

                // ожидать соединения
                int waitResult = WaitHandle.WaitAny(new WaitHandle[] { closingEvent, callCompleted }, new TimeSpan(0, 3, 0), false);

                // The log is read right after the wait, before the outcome is checked, so both the
                // success path and the failure path can use it.
                var tapiLog = getTapiLog(modem);

                // Only the three-minute timeout throws here; if closingEvent wakes the wait, the
                // call is usually not Connected and the else branch throws with the recorded
                // reason.
                if (waitResult == WaitHandle.WaitTimeout)
                    throw new Galsanor.Comms.ECommException(ExcSeverity.Critical, CommError.TimeoutError, "соединение не установлено за отведенное время");


                // Connected is the only success; Idle, Disconnected or a wake from closingEvent
                // all go to the else branch.
                if (activeCall != null && activeCall.CallState == CallState.Connected)
                {
                    connDetails = null;

                    #region Протокол работы модема
                    if (!string.IsNullOrEmpty(tapiLog))
                    {
                        const string DefaultConnectDetails = "CONNECT ";

                        // Details are taken from the first "CONNECT " (any case) after
                        // "LINECALLSTATE_PROCEEDING", up to the next newline, uppercased, with
                        // <CR>/<LF> turned into spaces, trimmed and quoted; "connect 9600<cr>"
                        // gives "\"CONNECT 9600\"".
                        int idx = tapiLog.IndexOf("LINECALLSTATE_PROCEEDING");
                        if (idx >= 0)
                        {
                            idx = tapiLog.IndexOf(DefaultConnectDetails, idx, StringComparison.OrdinalIgnoreCase);

                            int crIdx = idx >= 0 ? tapiLog.IndexOf(Environment.NewLine, idx) : -1;
                            // With no newline after the match, connDetails stays null.
                            if (idx >= 0 && crIdx > 0)
                            {
                                connDetails = tapiLog.Substring(idx, crIdx - idx).ToUpper().Replace("<CR>", " ").Replace("<LF>", " ").TrimEnd();
                                connDetails = "\"" + connDetails + "\"";
                            }
                        }
                    }
                    #endregion

                    // From here on the base class's reads and writes go to the call's comm handle;
                    // the line's name is passed as the port name.
                    port.AttachToHandle(activeCall.GetCommHandle(), activeLine.Name);
                    // открыт - таймауты по умолчанию - восстанавливаем 
                    port.ReadTimeout = ReadTimeout;
                    // Drops input the port holds before the caller's first read.
                    port.DiscardInBuffer();
                }
                else
                {
                    // For Busy, NoAnswer and NoDialtone the exception carries only
                    // DisconnectReason; other modes also carry the TAPI log. If no Disconnected
                    // event came, the mode is Unknown and the reason is still null from the reset
                    // above.
                    bool attachLog = !commonDiscReasons.Contains(DisconnectMode);
                    throw new Galsanor.Comms.ECommException(ExcSeverity.Critical, CommError.TimeoutError, DisconnectReason, attachLog ? tapiLog : null);
                }

            }
            catch (Exception ex)
            {
                // The line and call are released first; ECommException passes through as it is,
                // and any other error is wrapped as a Critical TimeoutError.
                InternalClose();
                if (ex is Comms.ECommException)
                    throw ex;

                #region Протокол работы модема
                // The log is read again because the error may have come before the read after the
                // wait; the stack trace is used when there is no log.
                var tapiLog = getTapiLog(modem);
                if (string.IsNullOrEmpty(tapiLog))
                    tapiLog = ex.StackTrace;
                #endregion

                throw new Galsanor.Comms.ECommException(ExcSeverity.Critical, CommError.TimeoutError, ex.Message, tapiLog);
            }
        }

        protected override void InternalClose()
        {
            try
            {
                // Closes in order: port, call (dropped only when not Idle), then line and handler.
                // Every error is swallowed, so this can run inside catch blocks and the original
                // exception is the one thrown.
                if (port.IsOpen)
                    port.Close();

                if (activeCall != null)
                    if (activeCall.CallState != CallState.Idle)
                    {
                        activeCall.Drop();
                        activeCall = null;
                    }

                if (activeLine != null)
                {
                    if (activeLine.IsOpen)
                    {
                        activeLine.Close();
                    }

                    activeLine.CallStateChanged -= OnCallStateChanged;

                    activeLine = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Maps a mode to Russian text; several modes share "сбой соединения", and unmapped values
        /// become eight hex digits, e.g. 4096 gives "0x00001000".
        /// </summary>
        string translateDisconnectReason(DisconnectModes dm)
        {
            switch (dm)
            {
                case DisconnectModes.Normal: return "штатное завершение";
                case DisconnectModes.Unknown: return "сбой соединения";
                case DisconnectModes.Reject: return "звонок отвергнут удалённой стороной";
                case DisconnectModes.Busy: return "номер занят";
                case DisconnectModes.NoAnswer: return "номер не отвечает";
                case DisconnectModes.BadAddress: return "некорректный номер";
                case DisconnectModes.Unreachable: return "вызываемый номер недоступен";
                case DisconnectModes.Congestion: return "сеть перегружена";
                case DisconnectModes.Incompatible: return "оборудование удалённой стороны несовместимо с запрошенным типом звонка";
                case DisconnectModes.Unavailable: return "сбой соединения";
                case DisconnectModes.NoDialtone: return "нет гудка";
                case DisconnectModes.NumberChanged: return "вызываемый номер изменился";
                case DisconnectModes.OutOfOrder: return "сбой соединения";
                case DisconnectModes.TemporaryFailure: return "временный сбой соединения";
                case DisconnectModes.QosUnavailable: return "QoS недоступно";
                case DisconnectModes.Blocked: return "звонок заблокирован";
                case DisconnectModes.DoNotDisturb: return "режим 'не беспокоить'";
                case DisconnectModes.Canceled: return "звонок отменён";
                default: return "0x" + ((int)dm).ToString("X8");
            }
        }

        /// <summary>
        /// Код причины разрыва соединения
        /// </summary>
        public DisconnectModes DisconnectMode
        {
            get
            {
                return _dm;
            }
            private set
            {
                // Every assignment rebuilds DisconnectReason, so InternalOpen sets the mode before
                // clearing the reason.
                _dm = value;
                describeDisconnect();
            }
        }
        private DisconnectModes _dm = DisconnectModes.Unknown;

        /// <summary>
        /// формирует DisconnectReason из DisconnectMode
        /// </summary>
        private void describeDisconnect()
        {
            // Normal gives null, or an unexpected-break text while State is still Connected; any
            // other mode gives its translated text plus the mode name in brackets when they
            // differ, e.g. Busy gives "номер занят (Busy)".
            if (DisconnectMode == DisconnectModes.Normal)
            {
                if (State == ConnectionState.Connected)
                    DisconnectReason = "неожиданный обрыв соединения"; // не должно вызываться, т.к. DisconnectModes.Normal передается только при Drop()
                else
                    DisconnectReason = null;    // штатный разрыв - никаких действий
            }
            else
            {
                DisconnectReason = translateDisconnectReason(DisconnectMode);
                string modeName = DisconnectMode.ToString();
                if (DisconnectReason != modeName)
                    DisconnectReason += " (" + modeName + ")";
            }
        }

        internal void OnCallStateChanged(object sender, CallStateEventArgs csea)
        {
            // The lock serialises TAPI callbacks. The mode is stored before callCompleted is set,
            // so the waiting InternalOpen already sees the reason.
            lock (sync)
            {
                TapiLine line = (TapiLine)sender;
                {
                    if (csea.CallState == CallState.Disconnected)
                    {
                        DisconnectedCallStateEventArgs disconnected = (DisconnectedCallStateEventArgs)csea;
                        DisconnectMode = disconnected.Mode;
                    }

                    // These three states end the wait in InternalOpen; intermediate states such as
                    // dialing or proceeding are only ignored.
                    if (csea.CallState == CallState.Connected || csea.CallState == CallState.Idle || csea.CallState == CallState.Disconnected)
                        callCompleted.Set();
                }
            }
        }

        protected override bool isConflictingWith(Connection Target)
        {
            // Two modem connections conflict only when they use the same modem; the phone number
            // is not compared.
            if ((Target as ModemConnection).ModemName != ModemName)
                return false;
            else
                return true;
        }
        public override void Dispose(bool Disposing)
        {
            // Only the port is disposed here; the line and call are released by InternalClose.
            port.Dispose();
        }

        protected override int InternalRead(byte[] buf, int Start, int MaxLength)
        {
            try
            {
                // A read timeout comes back from the base class as ECommException and leaves the
                // call up; any other read failure closes the call and line before being rethrown.
                return base.InternalRead(buf, Start, MaxLength);
            }
            catch (Exception ex)
            {
                if (!(ex is Galsanor.Comms.ECommException))
                    InternalClose();
                throw;
            }
        }

        protected override void InternalWrite(byte[] buf, int Start, int nBytes)
        {
            try
            {
                // Any write failure closes the call and line, then the original exception is
                // rethrown.
                port.Write(buf, Start, nBytes);
            }
            catch (Exception ex)
            {
                InternalClose();
                throw;
            }
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            try
            {
                // Sending is purged before receiving; a failure in either closes the connection
                // and is rethrown.
                if (what.HasFlag(PurgeFlags.Sending))
                    port.DiscardOutBuffer();
                if (what.HasFlag(PurgeFlags.Receiving))
                    port.DiscardInBuffer();
            }
            catch (Exception ex)
            {
                InternalClose();
                throw;
            }
        }
    }
}
