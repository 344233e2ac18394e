/*
 * Serial connection over a SerialPortEx SerialPort, which the base-class operations use for open,
 * close, read, write and purge. The protected constructor leaves the port unnamed and at default
 * settings for subclasses that attach it later. The public one fixes the name, the rate (2400 when
 * undefined), no parity, 8 data bits and the given stop bits. Opening logs the rate to the
 * monitor, opens the port, raises DTR and reapplies the read timeout. Read timeouts become
 * transient ECommExceptions, and parameter changes lock on the port object so that they do not
 * interleave.
 */
using SerialPortEx;
using System;
namespace Galsanor.Comms.Connections
{
    public abstract class SerialPortExConnection : SerialConnection
    {
        public override void Dispose(bool disposing)
        {
            // Setting port to null makes a second Dispose do nothing; onSetReadTimeout checks for
            // null, while most other members use port without checking.
            if (disposing && port != null)
            {
                port.Dispose();
                port = null;
            }
        }
        // interface

        /// <summary>
        /// Com-порт для передачи данных, который фактически и является соединением.
        /// </summary>
        public SerialPort port { get; protected set; }


        protected SerialPortExConnection(string address, int readTimeout)
            : base(readTimeout, address)
        {
            // No name or rate is set here; ModemConnection attaches this port to a call handle
            // instead of opening it.
            port = new SerialPort();
            port.ReadTimeout = readTimeout;
        }

        /// <summary>
        /// Создает канал передачи данных через порт.
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="stopBits"></param>
        public SerialPortExConnection(int readTimeout, string portName, BaudRate baudRate, StopBits stopBits)
            : base(readTimeout, portName)
        {
            // An undefined rate becomes 2400; otherwise the enum's numeric value is used as the
            // rate.
            int newBaud = baudRate == BaudRate.Undefined ? 2400 : (int)baudRate;
            System.IO.Ports.StopBits sb;
            // Only One and Two are accepted; other values throw before any port is created.
            switch (stopBits)
            {
                case StopBits.One:
                    sb = System.IO.Ports.StopBits.One;
                    break;
                case StopBits.Two:
                    sb = System.IO.Ports.StopBits.Two;
                    break;
                default: throw new System.Exception("unsupported StopBits");
            }

            port = new SerialPort(portName, newBaud, System.IO.Ports.Parity.None, 8, sb);
            port.ReadTimeout = readTimeout;
        }

        /// <summary>
        /// Получает имя ресурса
        /// </summary>
        /// <returns></returns>
        public override string ResourceName
        {
            get
            {
                return port.PortName;
            }
        }

        private void Port_ErrorReceived(object sender, MySerialErrorReceivedEventArgs e)
        {
        }

        protected override void onSetReadTimeout(int newTimeout)
        {
            if (port != null)
                port.ReadTimeout = newTimeout;
        }

        protected override void InternalOpen(out string connectionDetails)
        {
            connectionDetails = null;
            // The rate is logged before Open, so it shows in the monitor even when opening fails.
            Mon(MonitorEventType.Other, null, string.Format("@ Baudrate = {0}", port.BaudRate));
            port.Open();
            // DTR is raised only after the port is open, and the read timeout is applied again.
            port.DtrEnable = true;
            port.ReadTimeout = ReadTimeout;
        }

        protected override void InternalClose()
        {
            port.Close();
        }

        protected override int InternalRead(byte[] buf, int Start, int MaxLength)
        {
            try
            {
                return port.Read(buf, Start, MaxLength);
            }
            catch (Exception ex)
            {
                // The type is matched exactly, so only TimeoutException becomes a Transient
                // TimeoutRead; anything else, subclasses included, is rethrown unchanged.
                if (ex.GetType() == typeof(TimeoutException))
                    throw new ECommException(ExcSeverity.Transient, CommError.TimeoutRead); // инициируем таймаутовую исключ.ситуацию
                else
                    throw;  // исключения в системных вызовах непредсказуемы
            }
        }

        protected override void InternalWrite(byte[] buf, int Start, int nBytes)
        {
            port.Write(buf, Start, nBytes);
        }

        protected override void InternalPurgeComms(PurgeFlags what)
        {
            // A purge while not Connected does nothing.
            if (State != ConnectionState.Connected)
                return;
            if (what.HasFlag(PurgeFlags.Receiving))
                port.DiscardInBuffer();
            if (what.HasFlag(PurgeFlags.Sending))
                port.DiscardOutBuffer();
        }
        public override void SetStopBits(Galsanor.Comms.StopBits stopBits)
        {
            lock (port)
            {
                // Unlike the constructor, stop-bit values other than One or Two are ignored here
                // without an error.
                switch (stopBits)
                {
                    case StopBits.One:
                        port.StopBits = System.IO.Ports.StopBits.One;
                        break;
                    case StopBits.Two:
                        port.StopBits = System.IO.Ports.StopBits.Two;
                        break;
                }
            }
        }

        public override BaudRate BaudRate
        {
            get { return (BaudRate)port.BaudRate; }
            set
            {
                // The lock keeps this from interleaving with SetStopBits or SetParams on another
                // thread.
                lock (port)
                {
                    port.BaudRate = (int)value;
                    Mon(MonitorEventType.Other, null, string.Format("@ Baudrate = {0}", value));
                }
            }
        }
        protected override bool isConflictingWith(Connection Target)
        {
            // Two connections conflict when their port names are equal; Target is cast, so it is
            // expected to be a SerialPortExConnection.
            if ((Target as SerialPortExConnection).port.PortName != port.PortName)
                return false;
            else
                return true;
        }

        public override void SetParams(BaudRate baudRate, int DataBits, StopBits StopBits, Parity Parity)
        {
            lock (port)
            {
                // Rate, data bits and stop bits are applied before parity is checked, so an
                // unsupported parity throws after those three have already changed.
                port.BaudRate = (int)baudRate;
                port.DataBits = DataBits;
                SetStopBits(StopBits);
                switch (Parity)
                {
                    case Comms.Parity.None:
                        port.Parity = System.IO.Ports.Parity.None;
                        break;
                    case Comms.Parity.Odd:
                        port.Parity = System.IO.Ports.Parity.Odd;
                        break;

                    case Comms.Parity.Even:
                        port.Parity = System.IO.Ports.Parity.Even;
                        break;
                    default: throw new Exception("unsupported parity");
                }

                // ParityReplace is changed only when parity is on; with None it keeps whatever
                // value it had.
                if (port.Parity != System.IO.Ports.Parity.None)
                    port.ParityReplace = 0;

                Mon(MonitorEventType.Other, null, string.Format("@ port set to {0} {1},{2},{3}", baudRate, DataBits, Parity, StopBits));
            }
        }
    }
}
