// Stand-in for SerialPortEx, an outside copy of the .NET SerialPort extended for the modem link,
// which no package registry here serves. The plain port is System.IO.Ports.SerialPort itself.
using System;

namespace SerialPortEx
{
    public class SerialPort : System.IO.Ports.SerialPort
    {
        public SerialPort() { }

        public SerialPort(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits) { }
    }

    public class MySerialErrorReceivedEventArgs : EventArgs
    {
    }
}
