// Stand-in for SerialPortEx, an outside copy of the .NET SerialPort extended for the modem link,
// which no package registry here serves. The plain port is System.IO.Ports.SerialPort itself;
// AttachToHandle wraps the handle of a device that is already open (the modem's call) in a
// stream, and the port then reads and writes that stream (the wait for data is poll(2): Linux).
using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SerialPortEx
{
    public class SerialPort : System.IO.Ports.SerialPort
    {
        private FileStream attached;

        public SerialPort() { }

        public SerialPort(string portName, int baudRate, System.IO.Ports.Parity parity, int dataBits, System.IO.Ports.StopBits stopBits)
            : base(portName, baudRate, parity, dataBits, stopBits) { }

        public void AttachToHandle(SafeFileHandle handle, string portName)
        {
            attached = new FileStream(handle, FileAccess.ReadWrite, 1);
        }

        public new bool IsOpen
        {
            get { return attached != null || base.IsOpen; }
        }

        public new int Read(byte[] buffer, int offset, int count)
        {
            if (attached == null)
                return base.Read(buffer, offset, count);
            if (!dataWaiting(ReadTimeout))
                throw new TimeoutException();
            return attached.Read(buffer, offset, count);
        }

        public new void Write(byte[] buffer, int offset, int count)
        {
            if (attached == null)
                base.Write(buffer, offset, count);
            else
                attached.Write(buffer, offset, count);
        }

        public new void DiscardInBuffer()
        {
            if (attached == null)
                base.DiscardInBuffer();
            else
                while (dataWaiting(0))
                    attached.Read(new byte[256], 0, 256);
        }

        public new void DiscardOutBuffer()
        {
            if (attached == null)
                base.DiscardOutBuffer();
        }

        public new void Close()
        {
            if (attached == null)
                base.Close();
            attached = null;
        }

        protected override void Dispose(bool disposing)
        {
            attached = null;
            base.Dispose(disposing);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PollFd
        {
            public int fd;
            public short events;
            public short revents;
        }

        [DllImport("libc")]
        private static extern int poll(ref PollFd fd, uint nfds, int timeout);

        private bool dataWaiting(int timeout)
        {
            var p = new PollFd() { fd = (int)attached.SafeFileHandle.DangerousGetHandle(), events = 1 };
            return poll(ref p, 1, timeout) > 0;
        }
    }

    public class MySerialErrorReceivedEventArgs : EventArgs
    {
    }
}
