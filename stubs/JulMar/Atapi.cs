// Stand-in for JulMar.Atapi (ATAPI.NET, a wrapper of Windows telephony, TAPI 2), which no package
// registry here serves and which has no Linux counterpart. Its modems are the lines named in the
// file that the ATAPI_LINES environment variable names, one "modem;phone number;target" a line.
// A call to a number whose target is a serial device (a path) "connects" to that device, and
// GetCommHandle gives the device's file handle; a target that names a DisconnectModes value
// (Busy, NoAnswer, ...) ends the call that way; a number the file does not list is not answered.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace JulMar.Atapi
{
    public class TapiManager
    {
        public TapiManager(string appName) { }

        public TapiLine[] Lines { get; private set; }

        public bool Initialize()
        {
            Lines = TapiLine.Settings().Select(s => s[0]).Distinct().Select((name, i) => new TapiLine(name, i)).ToArray();
            return true;
        }
    }

    public class TapiLine
    {
        public string Name { get; private set; }
        public int PermanentId { get; private set; }
        public bool IsOpen { get; private set; }
        public event EventHandler<CallStateEventArgs> CallStateChanged;

        internal TapiLine(string name, int permanentId)
        {
            Name = name;
            PermanentId = permanentId;
        }

        internal static string[][] Settings()
        {
            string file = Environment.GetEnvironmentVariable("ATAPI_LINES");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                return new string[0][];
            return File.ReadAllLines(file).Select(l => l.Split(';').Select(s => s.Trim()).ToArray()).Where(s => s.Length == 3).ToArray();
        }

        public void Open(MediaModes mediaModes)
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public NumberInfo TranslateNumber(string number, TranslationOptions options)
        {
            return new NumberInfo(number);
        }

        /// <summary>
        /// Dials at once; the call's end (Connected or Disconnected) is reported on another thread.
        /// </summary>
        public TapiCall MakeCall(string address, string countryCode, MakeCallParams param)
        {
            if (!IsOpen)
                throw new InvalidOperationException("line is not open");
            string target = Settings().Where(s => s[0] == Name && s[1] == address).Select(s => s[2]).FirstOrDefault();
            var call = new TapiCall();
            ThreadPool.QueueUserWorkItem(_ => answer(call, target));
            return call;
        }

        void answer(TapiCall call, string target)
        {
            DisconnectModes mode;
            if (target == null)
                mode = DisconnectModes.NoAnswer;
            else if (!Enum.TryParse(target, out mode))
                try
                {
                    call.device = new FileStream(target, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                    call.CallState = CallState.Connected;
                    CallStateChanged?.Invoke(this, new CallStateEventArgs(CallState.Connected));
                    return;
                }
                catch (Exception)
                {
                    mode = DisconnectModes.Unreachable;
                }
            call.CallState = CallState.Disconnected;
            CallStateChanged?.Invoke(this, new DisconnectedCallStateEventArgs(mode));
        }
    }

    public class TapiCall
    {
        internal FileStream device;

        public CallState CallState { get; internal set; } = CallState.Dialing;

        /// <summary>
        /// The handle of the device the call is connected to; it stays the call's own.
        /// </summary>
        public SafeFileHandle GetCommHandle()
        {
            if (device == null)
                throw new InvalidOperationException("call is not connected");
            return device.SafeFileHandle;
        }

        public void Drop()
        {
            device?.Dispose();
            device = null;
            CallState = CallState.Idle;
        }
    }

    public enum CallState
    {
        Idle,
        Dialing,
        Connected,
        Disconnected
    }

    public class CallStateEventArgs : EventArgs
    {
        public CallState CallState { get; private set; }

        internal CallStateEventArgs(CallState state)
        {
            CallState = state;
        }
    }

    public class DisconnectedCallStateEventArgs : CallStateEventArgs
    {
        public DisconnectModes Mode { get; private set; }

        internal DisconnectedCallStateEventArgs(DisconnectModes mode)
            : base(CallState.Disconnected)
        {
            Mode = mode;
        }
    }

    /// <summary>
    /// TAPI's LINEDISCONNECTMODE_ codes.
    /// </summary>
    public enum DisconnectModes
    {
        Normal = 0x1,
        Unknown = 0x2,
        Reject = 0x4,
        Busy = 0x20,
        NoAnswer = 0x40,
        BadAddress = 0x80,
        Unreachable = 0x100,
        Congestion = 0x200,
        Incompatible = 0x400,
        Unavailable = 0x800,
        NoDialtone = 0x1000,
        NumberChanged = 0x2000,
        OutOfOrder = 0x4000,
        TemporaryFailure = 0x8000,
        QosUnavailable = 0x10000,
        Blocked = 0x20000,
        DoNotDisturb = 0x40000,
        Canceled = 0x80000
    }

    [Flags]
    public enum MediaModes
    {
        DataModem = 0x10
    }

    public class MakeCallParams
    {
        public MediaModes MediaMode { get; set; }
    }

    public class NumberInfo
    {
        public string DialableNumber { get; private set; }

        internal NumberInfo(string number)
        {
            DialableNumber = number;
        }
    }

    public enum TranslationOptions
    {
        None
    }

    /// <summary>
    /// Only the type is used (NewCallEventArgs).
    /// </summary>
    public enum Privilege
    {
    }
}
