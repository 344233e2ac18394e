/*
 * Connects to the instrument and sends ControlCalculations with the Start code.
 */
using System.Windows.Forms;
using Technolog.M4T;

namespace Technolog.Solnelix
{
    public class ResetTotals : Test
    {
        private VSLabel stReset;
        private NORTATRA410TestSet ts;

        public ResetTotals(TestSet Set, string Name, string Description, string[] Args)
            : base(Set, Name, Description, Args)
        {
            stReset = new VSLabel(this, 0, "Сброс счетчиков", "");
        }

        protected override void InternalExecute()
        {
            ts = (NORTATRA410TestSet)OwnerSet;

            stReset.Activate("...");

            ts.Connect(null);
            // 255 is the same nt that ReadCoeffs assigns in single-device mode. The label changes
            // only if this call returns without throwing.
            ts.ControlCalculations(255, 0, M4TestSet.CalcControlCode.Start, true);

            stReset.Text = "Выполнено";
        }
    }
}
