/*
 * Serial connection over the library's own WinPort, with the same role and constructor defaults as
 * the SerialPortEx variant: the name comes from the address, and the public constructor applies
 * the rate (2400 when undefined), no parity, 8 data bits and the stop bits. Opening enables DTR
 * and RTS control before the port is opened. Purging goes through one WinPort call, and stop bits
 * and full parameter sets are passed to WinPort without conversion. Read timeouts become transient
 * ECommExceptions, and a port-name match marks two connections as conflicting.
 */
using Galsanor.Comms.Win;
using System;

namespace Galsanor.Comms.Connections
{
    public class WinPortConnection : SerialConnection
    {
        public override void Dispose(bool disposing)
        {
            // Setting port to null makes a second Dispose do nothing; only onSetReadTimeout checks
            // for null afterwards.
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
        public WinPort port { get; protected set; }


        protected WinPortConnection(string address, int readTimeout)
            : base(readTimeout, address)
        {
            // Unlike the SerialPortEx variant, the protected constructor names the port from the
            // address and leaves the other settings at WinPort's defaults.
            port = new WinPort(address);
            port.ReadTimeout = readTimeout;
        }

        /// <summary>
        /// Создает канал передачи данных через порт.
        /// </summary>
        /// <param name="portName"></param>
        /// <param name="baudRate"></param>
        /// <param name="stopBits"></param>
        public WinPortConnection(int readTimeout, string portName, BaudRate baudRate, StopBits stopBits)
            : base(readTimeout, portName)
        {
            // An undefined rate becomes 2400; otherwise the enum's numeric value is used, and stop
            // bits and parity are passed as library enums.
            int newBaud = baudRate == BaudRate.Undefined ? 2400 : (int)baudRate;
            port = new WinPort(portName, newBaud, Parity.None, 8, stopBits);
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

        protected override void onSetReadTimeout(int newTimeout)
        {
            if (port != null)
                port.ReadTimeout = newTimeout;
        }

        protected override void InternalOpen(out string connectionDetails)
        {
            connectionDetails = null;
            // The timeout and line-control modes are set before Open, so they are in place when
            // the port opens.
            port.ReadTimeout = ReadTimeout;
            port.UseDTR = WinPort.DTR_CONTROL.ENABLE;
            port.UseRTS = WinPort.RTS_CONTROL.ENABLE;
            Mon(MonitorEventType.Other, null, string.Format("port open with baudrate = {0}", port.BaudRate));
            port.Open();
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
                // Only an exact TimeoutException becomes a Transient TimeoutRead; other exceptions
                // are rethrown unchanged.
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
            // Ignored when not Connected; otherwise both flags are passed to WinPort in one call.
            if (State != ConnectionState.Connected)
                return;
            port.PurgeComms(what.HasFlag(PurgeFlags.Sending), what.HasFlag(PurgeFlags.Receiving));
        }
        public override void SetStopBits(StopBits stopBits)
        {
            lock (port)
            {
                // Any stop-bits value is passed to WinPort unchecked, under the same lock as the
                // rate setter.
                port.StopBits = stopBits;
            }
        }

        public override BaudRate BaudRate
        {
            get { return (BaudRate)port.BaudRate; }
            set
            {
                lock (port)
                {
                    // Any integer rate is passed unchecked, unlike SetParams, which rejects
                    // Undefined.
                    port.BaudRate = (int)value;
                    Mon(MonitorEventType.Other, null, string.Format("@ Baudrate = {0}", value));
                }
            }
        }
        protected override bool isConflictingWith(Connection Target)
        {
            // Conflict is decided by port name alone; Target is cast, so it is expected to be a
            // WinPortConnection.
            if ((Target as WinPortConnection).port.PortName != port.PortName)
                return false;
            else
                return true;
        }

        public override void SetParams(BaudRate BaudRate, int DataBits, StopBits StopBits, Parity Parity)
        {
            // Undefined is rejected because its numeric value would be passed to the port as a
            // rate.
            if (BaudRate == BaudRate.Undefined)
                throw new ArgumentException("incorrect BaudRate");
            port.SetParams((int)BaudRate, DataBits, StopBits, Parity);

            Mon(MonitorEventType.Other, null, string.Format("@ port set to {0} {1},{2},{3}", BaudRate, DataBits, Parity, StopBits));
        }
    }
}
