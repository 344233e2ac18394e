/*
 * Checks two digital outputs of the unit under test by driving them to state 1 and then to state 0
 * through written tags, reading them back as bits 2 and 3 (masks 4 and 8) of the sks6 digital
 * input word. Each phase polls every 200 ms for up to 15 seconds, writes the read levels and a "!"
 * mismatch mark into the results frame, and throws ETestFailure if the expected level is not
 * reached. The finally block rewrites UV, AKD2 and AKD3 whether the check passes or fails.
 */
using Galsanor.WinUtils;
namespace Technolog.Solnelix
{
    using System;
    using Technolog;
    using System.Windows.Forms;
    using Galsanor;
    internal class DOut23 : Test
    {
        VSLabel stSetOn;
        VSLabel stSetOff;
        VSUserControl stStateFrame;

        DOut23Frame doFrame;

        /// <summary>
        /// Assigned only in InternalExecute, so SetDs must not run before that assignment.
        /// </summary>
        NORTATRA410TestSet ts;

        public DOut23(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args)
        {
            this.stSetOn = new VSLabel(this, 0, "Установка состояния 1", "");
            this.stSetOff = new VSLabel(this, 1, "Установка состояния 0", "");
            this.doFrame = new DOut23Frame();
            this.stStateFrame = new VSUserControl(this, 2, "Результаты", this.doFrame,
                UserControlHeightMode.Fixed);
            stStateFrame.ResetVisuals();
        }

        void SetDs(bool state)
        {
            // KD2 and KD3 get "3" in both states; only the AKD tags change, to "2" for true and
            // null for false.
            string akdValue = state ? "2" : null;
            ts.writeTag(255, UserTag.KD2, "3");
            ts.writeTag(255, UserTag.AKD2, akdValue);
            ts.writeTag(255, UserTag.KD3, "3");
            ts.writeTag(255, UserTag.AKD3, akdValue);
        }

        protected override void InternalExecute()
        {
            // The cast throws InvalidCastException if the owner set is of another type.
            ts = (NORTATRA410TestSet)OwnerSet;
            ts.Connect(null);
            ts.OpenSks();

            stSetOn.Activate("...");
            SetDs(true);
            SetDs(true);
            stSetOn.Text = "Выполнено";

            bool input1 = false, input2 = false;
            ts.writeTag(255, UserTag.UV, "-10");
            try
            {
                DateTime startTime = DateTime.Now;
                TimeSpan waitTime;
                // Ends on timeout or once both bits are set: ins = 12 ends the first pass, ins = 4
                // keeps polling.
                do
                {
                    Sleep(200);
                    int ins = ts.sks6.Get_DI();
                    input1 = (ins & 4) != 0;
                    input2 = (ins & 8) != 0;
                    waitTime = DateTime.Now - startTime;
                }
                while (waitTime.TotalMilliseconds < 15000.0 && !(input1 & input2));
                // Column 0 holds the state-1 results; rows 1 and 3 get levels, rows 2 and 4 the
                // marks.
                doFrame.SetCell(1, 0, input1 ? "лог. 1" : "лог. 0");
                doFrame.SetCell(2, 0, input1 ? "" : "!");
                doFrame.SetCell(3, 0, input2 ? "лог. 1" : "лог. 0");
                doFrame.SetCell(4, 0, input2 ? "" : "!");
                if (!input1 || !input2)
                    throw new ETestFailure("Неисправность цифрового выхода");

                stSetOff.Activate("...");
                SetDs(false);
                SetDs(false);
                stSetOff.Text = "Выполнено";

                startTime = DateTime.Now;
                // Polling now continues while either bit is still set.
                do
                {
                    Sleep(200);
                    int ins = ts.sks6.Get_DI();
                    input1 = (ins & 4) != 0;
                    input2 = (ins & 8) != 0;
                    waitTime = DateTime.Now - startTime;
                }
                while (waitTime.TotalMilliseconds < 15000.0 && (input1 | input2));
                doFrame.SetCell(1, 1, input1 ? "лог. 1" : "лог. 0");
                doFrame.SetCell(2, 1, input1 ? "!" : "");
                doFrame.SetCell(3, 1, input2 ? "лог. 1" : "лог. 0");
                doFrame.SetCell(4, 1, input2 ? "!" : "");

                if (input1 | input2)
                    throw new ETestFailure("Неисправность цифрового выхода");
            }
            finally
            {
                ts.writeTag(255, UserTag.UV, "99999");
                ts.writeTag(255, UserTag.AKD2, null);
                ts.writeTag(255, UserTag.AKD3, "1");
            }
        }

    }
}
