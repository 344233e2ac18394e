using System;

namespace Technolog.M4T
{
    /// <summary>
    /// проверка состояния ключа
    /// </summary>
    public class SwitchCheck : Test
    {
        /// <summary>
        /// Indicator rows 0 and 1: the first tracks the "closed" phase, the second the "opened"
        /// phase that follows it.
        /// </summary>
        private VSLabel stTestClosed;
        private VSLabel stTestOpened;
        private string switchName;
        private M4TestSet ts;
        private ushort switchStateTagNo = 0x2023;

        public SwitchCheck(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args)
        {
            // Args[0] is the tag number and Args[1] the switch name; Convert.ToUInt16 throws on a
            // non-numeric value or one above 65535.
            if (Args.Length < 2) throw new Exception("отстутсвуют обязательные аргументы теста: номер переменной и название ключа");
            this.switchStateTagNo = System.Convert.ToUInt16(Args[0]);
            this.switchName = Args[1];

            this.stTestClosed = new VSLabel(this, 0, "тест ключа \"замкнуто\"", "");
            this.stTestOpened = new VSLabel(this, 1, "тест ключа \"разомкнуто\"", "");
        }


        /// <summary>
        /// Reads the switch tag: 1 gives true and 0 gives false, while null, a non-UInt32 value or
        /// a value above 1 throws.
        /// </summary>
        bool protectionSwitchClosed
        {
            get
            {
                // Each read is capped at 500 ms so a retry comes quickly; the finally block puts
                // the old timeout back even when the read throws.
                int savedTimeout = ts.conn.ReadTimeout;
                ts.conn.ReadTimeout = 500;

                object state = null;
                try
                {
                    // Up to five attempts; each communication error is swallowed and retried, so
                    // state stays null only if every attempt failed.
                    for (int retries = 0; retries < 5; ++retries)
                    {
                        try
                        {
                            state = ts.readTag(0xff, 0, this.switchStateTagNo);
                            break;
                        }
                        catch (Galsanor.Comms.ECommException) { }
                    }

                    if (!(state is UInt32) || (UInt32)state > 1)
                        throw new Exception(
                            string.Format("недопустимое значение переменной {0} ({1}) : '{2}'", this.switchStateTagNo, this.switchName, (state == null ? "null" : Convert.ToString(state))));
                }
                finally
                {
                    ts.conn.ReadTimeout = savedTimeout;
                }

                // For example, a tag value of 1u becomes true.
                return Convert.ToBoolean(state);
            }
        }

        protected override void InternalExecute()
        {
            // ts must be set before protectionSwitchClosed is read, since the property uses
            // ts.conn.
            ts = (M4TestSet)OwnerSet;
            ts.Connect(null);

            this.stTestClosed.Active = true;

            // If the switch is already closed, the prompt is skipped; otherwise it blinks while
            // the tag is polled every 200 ms with no time limit.
            if (!protectionSwitchClosed)
            {
                this.stTestClosed.Text = string.Format("Замкните ключ \"{0}\"", this.switchName);
                this.stTestClosed.Blinking = true;
                while (!protectionSwitchClosed)
                    Sleep(200);
                this.stTestClosed.Blinking = false;
            }

            this.stTestClosed.Text = string.Format("OK, {0} = 1", switchName);

            this.stTestOpened.Activate(string.Format("Разомкните ключ \"{0}\"", this.switchName));
            this.stTestOpened.Blinking = true;

            // The open check runs only after the closed state has been seen, so the test needs the
            // operator to close the switch and then open it.
            Sleep(500);
            while (protectionSwitchClosed)
                Sleep(200);

            this.stTestOpened.Blinking = false;
            this.stTestOpened.Text = string.Format("OK, {0} = 0", this.switchName);

        }
    }
}
