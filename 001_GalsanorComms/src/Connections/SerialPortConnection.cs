namespace Galsanor.Comms.Connections
{
    /// <summary>
    /// Соединение через последовательный порт компьютера (8 бит данных, без чётности).
    /// </summary>
    public class SerialPortConnection : SerialPortExConnection
    {
        public SerialPortConnection(int readTimeout, string portName, BaudRate baudRate, StopBits stopBits)
            : base(readTimeout, portName, baudRate, stopBits)
        {
        }
    }
}
