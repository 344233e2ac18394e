/*
 * Drives a Windows serial port through kernel32 with overlapped I/O. The line settings live in
 * fields that are pushed to the driver's DCB and timeouts whenever the port is open. Setters and
 * SetParams only store values while the port is closed. Open creates the handle, takes the
 * driver's DCB as a base and applies the stored settings and timeouts, closing again if the driver
 * refuses them. Read and Write each reuse one OVERLAPPED tied to its own event and wait for
 * completion, so each needs an open port and must not run concurrently with itself. Close releases
 * the handle and native memory, and Dispose also closes the events.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Win
{
    public class WinPort : IDisposable
    {
        /// <summary>
        /// Mirrors the Win32 COMMTIMEOUTS layout field for field, and SetCommTimeouts reads it by
        /// reference.
        /// </summary>
        internal struct COMMTIMEOUTS
        {
            internal uint ReadIntervalTimeout;
            internal uint ReadTotalTimeoutMultiplier;
            internal uint ReadTotalTimeoutConstant;
            internal uint WriteTotalTimeoutMultiplier;
            internal uint WriteTotalTimeoutConstant;
        }
        /// <summary>
        /// Mirrors the Win32 DCB, whose one-bit and two-bit flags are packed into PackedValues, so
        /// the field order and sizes must stay as they are for GetCommState and SetCommState.
        /// </summary>
        internal struct DCB
        {                
            internal Int32 DCBlength;         
            internal Int32 BaudRate;          
            internal Int32 PackedValues;
            internal short wReserved;          
            internal short XonLim;             
            internal short XoffLim;            
            internal byte ByteSize;           
            internal byte Parity;             
            internal byte StopBits;           
            internal byte XonChar;            
            internal byte XoffChar;           
            internal byte ErrorChar;           
            internal byte EofChar;            
            internal byte EvtChar;           
            internal short wReserved1;         
        }

        /// <summary>
        /// These are bit masks within DCB.PackedValues; the two-bit DTR and RTS modes have no mask
        /// here and are placed by shifts in updateCommState.
        /// </summary>
        internal const int fBinary = 0x00000001;
        internal const int fParity = 0x00000002;
        internal const int fOutxCtsFlow = 0x00000004;
        internal const int fOutxDsrFlow = 0x00000008;
        internal const int fDsrSensitivity = 0x00000040;
        internal const int fTXContinueOnXoff = 0x00000080;
        internal const int fOutX = 0x00000100;
        internal const int fInX = 0x00000200;
        internal const int fErrorChar = 0x00000400;
        internal const int fNull = 0x00000800;
        internal const int fAbortOnError = 0x00004000;

        /// <summary>
        /// DTR line control mode
        /// </summary>
        public enum DTR_CONTROL : byte
        {
            DISABLE     = 0x00, 
            ENABLE      = 0x01, 
            HANDSHAKE   = 0x02
        };
        public enum RTS_CONTROL : byte
        {
            DISABLE     = 0x00, 
            ENABLE      = 0x01, 
            HANDSHAKE   = 0x02,  
            TOGGLE      = 0x03
        };

        /// <summary>
        /// ClearCommError fills this structure, and BytesAvailable reads only cbInQue from it.
        /// </summary>
        internal struct COMMSTAT
        {
            internal const uint fCtsHold = 0x1;
            internal const uint fDsrHold = 0x2;
            internal const uint fRlsdHold = 0x4;
            internal const uint fXoffHold = 0x8;
            internal const uint fXoffSent = 0x10;
            internal const uint fEof = 0x20;
            internal const uint fTxim = 0x40;
            internal uint Flags;
            internal uint cbInQue;
            internal uint cbOutQue;
        }
        /// <summary>
        /// Native parameters declaration
        /// </summary>
        #region native
        /// <summary>
        /// Native functions declaration
        /// </summary>
        [DllImport("kernel32.dll")]
        internal static extern bool GetCommTimeouts(IntPtr hFile, out COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll")]
        internal static extern bool SetCommTimeouts(IntPtr hFile, 
            [In()] ref COMMTIMEOUTS lpCommTimeouts);

        [DllImport("kernel32.dll")]
        internal static extern bool GetCommState(IntPtr hFile, ref DCB lpDCB);

        [DllImport("kernel32.dll")]
        internal static extern bool SetCommState(IntPtr hFile, 
            [In()] ref DCB lpDCB);
        /// <summary>
        /// For more information see MSDN 
        /// http://msdn.microsoft.com/en-us/library/aa363858(VS.85).aspx
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, 
            SetLastError = true)]

        internal static extern IntPtr CreateFile(
            string lpFileName,          // file name
            UInt32 dwDesiredAccess,     // access mode
            UInt32 dwShareMode,         // share mode
            IntPtr securityAttrs,// SECURITY_ATTRIBUTES
            UInt32 dwCreationDisposition,// how to create
            UInt32 dwFlagsAndAttributes,// file attributes
            IntPtr hTemplateFile        // handle to template file
        );
        [DllImport("kernel32.dll")]
        internal static extern bool SetupComm(IntPtr hFile, uint dwInQueue, uint dwOutQueue);
        // Constants
        // File access rights:
        internal const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        internal const UInt32 OPEN_EXISTING = 3; 
        internal const UInt32 GENERIC_READ = 0x80000000;
        internal const UInt32 GENERIC_WRITE = 0x40000000;
        internal const Int32  INVALID_HANDLE_VALUE = -1;
        internal const uint   ERROR_IO_PENDING = 997;

        [DllImport("kernel32.dll")]
        internal static extern bool CancelIo(IntPtr hFile);

        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)]
        internal static extern bool ClearCommError(
            IntPtr hFile,
            out int errors, 
            out COMMSTAT commStat);
        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern unsafe bool WriteFile(IntPtr handle, IntPtr buffer,
                                    int numBytesToWrite, out uint lpNumberOfBytesWritten,
                                    NativeOverlapped* lpOverlapped);

        [DllImport("kernel32.dll", SetLastError=true)]
        internal static extern unsafe bool ReadFile(IntPtr handle, IntPtr buf,
                                        int numBytesToRead, out int numBytesRead,
                                        NativeOverlapped* overlapped);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)] 
        internal static extern unsafe bool GetOverlappedResult(IntPtr hFile, NativeOverlapped* lpOverlapped, out int numberOfBytesTransferred, 
            bool bWait);

        [DllImport( "kernel32.dll", CharSet = CharSet.Auto, SetLastError=true)]
        private static extern bool PurgeComm( IntPtr hFile, uint dwFlags);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern int FormatMessage(Int32 dwFlags, HandleRef lpSource, Int32 dwMessageId, Int32 dwLanguageId, StringBuilder lpBuffer, Int32 nSize, IntPtr arguments);

        #endregion

        /// <summary>
        /// pseudo-Autoproperty BaudRate
        /// </summary>
        private Int32 baudRate;
        /// <summary>
        /// Each line-setting setter stores the value and calls updateCommState, which throws
        /// ObjectDisposedException after Dispose and reaches the driver only while the port is
        /// open.
        /// </summary>
        public Int32 BaudRate
        {
            set { baudRate = value; updateCommState(); }
            get { return baudRate; }
        }

        /// <summary>
        /// Automatic properties are maked manualy :) . That mean that 
        /// [prop] and _[prop] is the pairs of 'public' and 'private' 
        /// properties.
        /// </summary>
        private bool _IsDisposed;
        public bool IsDisposed
        {
            get { return _IsDisposed; }
        }
        private void CheckDisposed()
        {
            if (IsDisposed)
                throw new ObjectDisposedException("WinPort");	
        }
        private Parity parity;
        public Parity Parity
        {
            set { parity = value; updateCommState(); }
            get { return parity; }
        }
        
        private DTR_CONTROL useDTR;
        public DTR_CONTROL UseDTR
        {
            set { useDTR = value; updateCommState(); }
            get { return useDTR; }
        }
        
        private RTS_CONTROL useRTS;
        public RTS_CONTROL UseRTS
        {
            set { useRTS = value; updateCommState(); }
            get { return useRTS; }
        }
        
        private Int32 dataBits;
        public Int32 DataBits
        {
            set { dataBits = value; updateCommState(); }
            get { return dataBits; }
        }
        private StopBits stopBits;
        public StopBits StopBits
        {
            set { stopBits = value; updateCommState(); }
            get { return stopBits; }
        }

        /// <summary>
        /// This function set default port parameters:
        /// BaudRate = 2400
        /// DataBits = 8
        /// Parity = none
        /// StopBits = one
        /// UseDTR = DTR_CONTROL.ENABLE
        /// ReadTimeout = 1500
        /// </summary>
        private void init()
        {
            // The fields are written directly, so nothing reaches the driver here and Open applies
            // them later; useRTS is not set and stays at its default, DISABLE.
            baudRate = 2400;
            dataBits = 8;
            parity = Parity.None;
            stopBits = StopBits.One;
            useDTR = DTR_CONTROL.ENABLE;
            readTimeout = 1500;
        }

        /// <summary>
        /// These are manual-reset events that the driver signals when an overlapped write or read
        /// completes; Open attaches them to the OVERLAPPED structures.
        /// </summary>
        private readonly ManualResetEvent writeEvent = new ManualResetEvent(false);
        private readonly ManualResetEvent readEvent = new ManualResetEvent(false);
        public readonly string PortName;
        public WinPort(string portName)
        {
            PortName = portName;
            init();
        }
        /// <summary>
        /// The setters run before any handle exists, so they only fill dcb, and Open replaces that
        /// dcb and rebuilds it from the stored fields.
        /// </summary>
        public WinPort(string portName, Int32 baudRate, Parity parity, Int32 dataBits, StopBits stopBits)
        {
            _IsDisposed = false;
            init();
            PortName = portName;
            BaudRate = baudRate;
            Parity = parity;
            DataBits = dataBits;
            StopBits = stopBits;
        }
        /// <summary>
        /// The handle is zero while closed, and IsOpen tests exactly that.
        /// </summary>
        private IntPtr hPort;
        private DCB dcb;
        private unsafe NativeOverlapped* writeOverlapped;
        private unsafe NativeOverlapped* readOverlapped;

        /// <summary>
        /// A single read returns at most this many bytes, the size of the unmanaged buffer
        /// pReadBuf.
        /// </summary>
        private const int READ_BUF_LEN = 4096;
        private IntPtr pReadBuf;
        private int readTimeout;

        /// <summary>
        /// Read timeout, ms.
        /// </summary>
        public int ReadTimeout
        {
            set { 
                readTimeout = value;
                updateCommTimeouts();
            }
            get { return readTimeout;}
        }

        private void updateCommTimeouts()
        {
            // A closed port returns quietly here, and Open calls this again once the handle
            // exists.
            if (!IsOpen)
                return;
		        COMMTIMEOUTS _CommTimeouts=new COMMTIMEOUTS();
		        // Immediately return if data is available
		        _CommTimeouts.ReadIntervalTimeout=0xffffffff;
		        // MUST be 0xffffffff for immediate return
		        _CommTimeouts.ReadTotalTimeoutMultiplier=0xffffffff;
		        // Timeout for entire operation
		        _CommTimeouts.ReadTotalTimeoutConstant=(uint)readTimeout;
		        // With both read fields at MAXDWORD, a read returns at once with whatever is
		        // buffered; otherwise it returns at the first byte, or with zero bytes after
		        // ReadTotalTimeoutConstant ms, which Read treats as a timeout. A write may take 10
		        // ms per byte plus 3000 ms, so 200 bytes allow 5000 ms.
		        _CommTimeouts.WriteTotalTimeoutMultiplier=10;
		           // Timeout for entire operation
		        _CommTimeouts.WriteTotalTimeoutConstant=3000;
            if (!SetCommTimeouts(hPort, ref _CommTimeouts))
                throw new Exception(string.Format("SetCommTimeouts failed (hPort = {0})", hPort));
        }

        /// <summary>
        /// This function check : is COM port open?
        /// </summary>
        public bool IsOpen
        {
            get
            {
                CheckDisposed();
                return (hPort != IntPtr.Zero);
            }
        }

        /// <summary>
        /// Copies the stored fields into dcb and keeps the other fields that GetCommState filled in
        /// during Open.
        /// </summary>
        private void updateCommState()
        {
            CheckDisposed();
		        // update the parameters
		        dcb.BaudRate = baudRate;
		        dcb.ByteSize = (byte)dataBits;
		        // Binary mode is always set, and parity checking is enabled only for Even or Odd.
		        // Parity and StopBits are cast straight to DCB bytes, so their numeric values must
		        // match the driver's codes.
		        dcb.PackedValues |= fBinary;
		        dcb.Parity = (byte)parity;
		        if ((parity == Parity.Even) || (parity == Parity.Odd))
			        dcb.PackedValues |= fParity;
		        else
			        dcb.PackedValues &= ~fParity;
		        dcb.PackedValues &= ~fErrorChar; // Disable error replacement.
		        dcb.ErrorChar = 0;
		        dcb.StopBits = (byte)stopBits;
		        // With fAbortOnError cleared, a line error does not stop later reads and writes
		        // until ClearCommError is called.
		        dcb.PackedValues &= ~fAbortOnError; // disable that stuff
		        // The RTS mode sits in bits 12 and 13 and the DTR mode in bits 4 and 5; each pair
		        // is cleared and then ORed in. So RTS HANDSHAKE (2) adds 2 << 12 = 0x2000, and DTR
		        // ENABLE (1) adds 0x10.
		        dcb.PackedValues &= ~(3 << 12);
		        dcb.PackedValues |= ((byte)useRTS & 3) << 12;
		        dcb.PackedValues &= ~(3 << 4);
		        dcb.PackedValues |= ((byte)useDTR & 3) << 4;
		        // A state the driver rejects is reported like rejected timeouts, so no caller takes
		        // it for applied.
		        if (IsOpen && !SetCommState(hPort, ref dcb))
			        throw new Exception(string.Format("SetCommState failed (hPort = {0})", hPort));
        }
        /// <summary>
        /// Set params 
        /// </summary>
        public void SetParams(Int32 BaudRate, Int32 DataBits, StopBits StopBits, Parity Parity)
        {
            // All four fields are set before a single updateCommState, so an open port gets one
            // SetCommState instead of four.
            baudRate = BaudRate;
            dataBits = DataBits;
            stopBits = StopBits;
            parity = Parity;
            updateCommState();
        }

        /// <summary>
        /// This function opens the port with the current parameters.
        /// </summary>
        public unsafe void Open()
        {
            // Calling Open on a port that is already open does nothing and keeps its handle and
            // settings.
            if (IsOpen)
                return;
            CheckDisposed();
		    
			readOverlapped = (new Overlapped()).Pack(null, null);
			readOverlapped->EventHandle = readEvent.SafeWaitHandle.DangerousGetHandle();

			pReadBuf = Marshal.AllocHGlobal(READ_BUF_LEN);
			
			writeOverlapped = (new Overlapped()).Pack(null, null);
			// Writes attach writeEvent so GetOverlappedResult can wait for them to finish.
			writeOverlapped->EventHandle = writeEvent.SafeWaitHandle.DangerousGetHandle();
			
			
		    dcb = new DCB();
            // The \\.\ device-namespace prefix, as in \\.\COM3, also reaches ports numbered above
            // 9. Share mode 0 asks for exclusive access, and FILE_FLAG_OVERLAPPED makes every
            // ReadFile and WriteFile need an OVERLAPPED.
            hPort = CreateFile
            (
                "\\\\.\\" + this.PortName,
                GENERIC_READ | GENERIC_WRITE,
                0,
                IntPtr.Zero,
                OPEN_EXISTING,
                FILE_FLAG_OVERLAPPED,
                IntPtr.Zero
            );
            if (hPort == (IntPtr)INVALID_HANDLE_VALUE)
            {
                // The port stays closed, and what was set up for it above is released.
                int err = Marshal.GetLastWin32Error();
                hPort = IntPtr.Zero;
                Close();
                throwWinError(err);
            }
            // Requests 8192-byte input and output queues from the driver.
            SetupComm(hPort, 8192, 8192);
            // The driver's own DCB (its length, XON/XOFF characters and limits) is the base that
            // updateCommState changes.
            dcb.DCBlength = Marshal.SizeOf(typeof(DCB));
            GetCommState(hPort, ref dcb);
            // hPort is already set at this point, so IsOpen is true and both the state and the
            // timeouts reach the driver. If the driver refuses them, the port is closed again.
            try
            {
                updateCommState();
                updateCommTimeouts();
            }
            catch
            {
                Close();
                throw;
            }
        }
		
		internal unsafe void Close()
        {
            // Pending I/O is cancelled and both queues are purged before the handle is closed.
            // Resetting hPort makes IsOpen false. Whatever is released is reset too, so a second
            // Close (Dispose after Close) frees nothing twice.
            if (hPort != IntPtr.Zero)
            {
                CancelIo(hPort);
                PurgeComms(true, true);
                CloseHandle(hPort);
            }
            if (pReadBuf != IntPtr.Zero)
                Marshal.FreeHGlobal(pReadBuf);
            pReadBuf = IntPtr.Zero;
            hPort = IntPtr.Zero;
            if (readOverlapped != null)
                Overlapped.Free(readOverlapped);
            if (writeOverlapped != null)
                Overlapped.Free(writeOverlapped);
            readOverlapped = writeOverlapped = null;
        }
        /// <summary>
        /// The flag is set first, so IsOpen and every setter throw ObjectDisposedException
        /// afterwards, while Close checks hPort directly and still runs.
        /// </summary>
        public void Dispose()
        {
            _IsDisposed = true;
            Close();
            writeEvent.Close();
            readEvent.Close();
        }
        
        /// <summary>
        /// ClearCommError also clears the driver's error state so that I/O can go on; cbInQue
        /// counts received bytes not yet read. This property needs an open port.
        /// </summary>
        internal int BytesAvailable
        {
            get
            {
                int _Errors;
                COMMSTAT _Status;
                if (!ClearCommError(hPort, out _Errors, out _Status))
                	throwLastWinError();
                return (int)_Status.cbInQue;
            }
        }
        
        /// <summary>
        /// start and count go straight to WriteFile, so they must lie within buf. The wait below
        /// means the call returns only once the driver has finished, failed or hit the write
        /// timeout.
        /// </summary>
        internal unsafe void Write(byte[] buf, int start, int count)
        {
        	// The single OVERLAPPED is reused on every call, so its offsets are reset first.
        	writeOverlapped->OffsetHigh = 0;
			writeOverlapped->OffsetLow = 0;
            uint numBytesWritten = 0;
            int numBytesDone;
            bool res;
            fixed (byte* pBuf = buf)
            {
                res = WriteFile(hPort, (IntPtr)(pBuf + start),
                    count, out numBytesWritten, writeOverlapped);
                // ERROR_IO_PENDING is the normal start of an overlapped write. Write waits for it
                // to finish while buf is still pinned, so the OVERLAPPED is free for the next call.
                if (!res && Marshal.GetLastWin32Error() == ERROR_IO_PENDING)
                    res = GetOverlappedResult(hPort, writeOverlapped, out numBytesDone, true);
            }
            // A write that completes at once, or whose wait succeeds, leaves res true; otherwise
            // the last error becomes an IOException.
            if (!res)
            {
                int errCode = Marshal.GetLastWin32Error();
                if (errCode != ERROR_IO_PENDING)
                    throwWinError(errCode);
            }
        }

        /// <summary>
        /// Reads into the unmanaged pReadBuf rather than buf, because the driver may fill the
        /// buffer after ReadFile returns pending and pReadBuf never moves. The bytes are then
        /// copied into buf at start.
        /// </summary>
        internal unsafe int Read(byte[] buf, int start, int count)
        {
			readOverlapped->OffsetLow = 0;
			readOverlapped->OffsetHigh = 0;
			int numBytesRead;
			// count is capped at READ_BUF_LEN, so asking for 10000 bytes reads at most 4096.
			if (!ReadFile(hPort, pReadBuf, Math.Min(count, READ_BUF_LEN), out numBytesRead, readOverlapped))
			{
				int err = Marshal.GetLastWin32Error();
				if (err != ERROR_IO_PENDING)
					throwWinError(err);
				if (!GetOverlappedResult(hPort, readOverlapped, out numBytesRead, true))
				{
					throwLastWinError();
				}
			}
			
			// Zero bytes means no byte came within ReadTimeout. The read is cancelled and reported
			// as a minor ECommException with CommError.None instead of an IOException.
			if (numBytesRead == 0)
			{
				CancelIo(hPort);
				throw new ECommException(ExcSeverity.Minor, Comms.CommError.None);
			}
			Marshal.Copy(pReadBuf, buf, start, numBytesRead);
			return numBytesRead; 
        }

		internal const UInt32 PURGE_TXABORT = 0x0001; // Kill the pending/current writes to the comm port.
	    internal const UInt32 PURGE_RXABORT = 0x0002; // Kill the pending/current reads to the comm port.
	    internal const UInt32 PURGE_TXCLEAR = 0x0004; // Kill the transmit queue if there.
	    internal const UInt32 PURGE_RXCLEAR = 0x0008; // Kill the typeahead buffer if there.

        /// <summary>
        /// The Rx flags are assigned and the Tx flags ORed in, so both true gives 0x000F, and
        /// neither gives 0, which purges nothing.
        /// </summary>
        internal void PurgeComms(bool purgeTx, bool purgeRx)
		{
			uint param = 0;
			if (purgeRx)
				param = PURGE_RXABORT | PURGE_RXCLEAR;
			if (purgeTx)
				param |= PURGE_TXABORT | PURGE_TXCLEAR;
			PurgeComm(hPort, param);		
		}
        
        /// <summary>
        /// Looks up the system text for a Win32 error code. If FormatMessage finds none, it returns
        /// a fixed message with the code as eight hex digits, such as 0x00000005.
        /// </summary>
        internal static string GetMessage(int errorCode)
        {
	        StringBuilder sb = new StringBuilder(512);
	        if (FormatMessage(0x3200 //FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_ARGUMENT_ARRAY | FORMAT_MESSAGE_IGNORE_INSERTS 
	        			, new HandleRef(null, IntPtr.Zero), errorCode, 0, sb, sb.Capacity, IntPtr.Zero) != 0)
	            return sb.ToString();
	        return "неизвестная ошибка: 0x"+errorCode.ToString("X8");
        }

        internal void throwLastWinError()
        {
	        throwWinError(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Two codes get messages that name PortName, and the rest get the system text. The
        /// IOException's HResult is the code wrapped as a Win32 HRESULT, so 5 becomes 0x80070005.
        /// </summary>
        internal void throwWinError(int errorCode)
        {
	        string m;
	        switch (errorCode)
	        {
	        	case 0x00000002: m = "порт "+PortName+" не обнаружен"; break;
	        	case 0x5AA: m = "порт "+PortName+" недоступен"; break;
	        	default: m = GetMessage(errorCode); break;
	        }
			throw new IOException(m, unchecked((int)(0x80070000L | errorCode)));
        }
    }
}
