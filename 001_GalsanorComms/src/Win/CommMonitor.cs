using Galsanor.Comms.Connections;
using Galsanor.WinUtils;
using System;
using System.Threading;
using System.Windows.Forms;
using static Galsanor.Comms.Connections.Connection;

namespace Galsanor.Comms.Win
{
    /// <summary>
    /// Окно интегрированного монитора обмена по линиям связи
    /// </summary>
    public static class CommMonitor
    {
        public static void RegisterCtrlAltM()
        {
            // Registers only once per process and only in an interactive session, so services get
            // no hook.
            if (Environment.UserInteractive && khook == null)
            {
                khook = new KeyboardHook();
                khook.KeyPressed += Khook_KeyPressed;
                khook.RegisterHotKey(ModifierKeys.Control | ModifierKeys.Alt, Keys.M);
            }
        }
        public static void UnregisterCtrlAltM()
        {
            if (khook != null)
            {
                khook.Dispose();
                khook = null;
            }
        }
        private static MonitorForm form;

        private static KeyboardHook khook = null;

        private static void Khook_KeyPressed(object sender, KeyPressedEventArgs e)
        {
            Start();
        }

        static bool monStarted = false;    // видимо/доступен

        // темная тема
        static bool darkTheme = false;

        /// <summary>
        /// The first call starts the monitor on its own STA thread with its own message loop; later
        /// calls only bring the window to the front.
        /// </summary>
        public static void Start(bool darkTheme = false)
        {
            if (!Environment.UserInteractive)
                return;

            CommMonitor.darkTheme = darkTheme;

            if (!monStarted)
            {
                // Set at once, so a second call made before the monitor thread has run only
                // brings the window to the front once it exists.
                monStarted = true;
                // Windows Forms needs an STA thread with its own Application.Run, so the monitor
                // is kept apart from the caller's thread.
                var thread = new Thread(monAppRunFunc);
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            else
            {
                if (form != null)
                    form.BeginInvoke((Action)(() => form.ToFront()));
            }
        }

        /// <summary>
        /// Closes through BeginInvoke because the form belongs to the monitor thread.
        /// </summary>
        public static void Stop()
        {
            if (form != null && !form.IsDisposed)
            {
                try
                {
                    form.BeginInvoke((Action)(form.Close));
                }
                catch { }
            }
            monStarted = false;
            form = null;
        }

        static void monAppRunFunc()
        {
            Thread.CurrentThread.SetApartmentState(ApartmentState.STA);
            form = new MonitorForm(darkTheme);
            form.FormClosing += monForm_Closing;
            Monitor.Instance.MonitorEvent += Monitor_MonitorEvent;
            // Set again after the form exists and the handler is attached; events are sent only
            // to a form that exists.
            monStarted = true;
            Application.Run(form);
        }

        static void monForm_Closing(object sender, FormClosingEventArgs e)
        {
            Monitor.Instance.MonitorEvent -= Monitor_MonitorEvent;
            monStarted = false;
        }

        /// <summary>
        /// Raised on connection threads; AddEvent is expected to marshal to the form thread.
        /// </summary>
        private static void Monitor_MonitorEvent(Connection sender, Connection.MonitorEvent mEvt)
        {
            // Stop may clear the field on another thread, so the form is taken once.
            var f = form;
            if (monStarted && f != null)
                f.AddEvent(mEvt);
        }

        internal static Connection[] GetConnections()
        {
            return Monitor.Instance.GetConnections();
        }
    }
}
