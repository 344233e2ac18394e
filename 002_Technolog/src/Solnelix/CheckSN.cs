/*
 * Lets an operator check scanned barcodes during a test run. OnBarCode stores each barcode in one
 * shared slot under a lock. InternalExecute polls that slot every 100 ms, passes the barcode to
 * the test set's CheckBarcode, and clears it. The result becomes a text report that is handed to
 * the frame on the main form's thread. Exit clears runAllowed to end the loop, and the finally
 * block disables the frame.
 */
using System;
using System.Text;

namespace Technolog.Solnelix
{
    // Корректность серийного номера, проверка кода маркировки и подлинности 

    public enum Diameters : int { Undefined=0, D20 = 20, D32 = 32, D50 = 50, D80 = 80, D100 = 100 }

    public class CheckSN : Test
    {
        VSUserControl stFrame;
        CheckSNFrame lcsFrame;
        NORTATRA410TestSet ts;
        /// <summary>
        /// InternalExecute sets this to true; only the Exit button clears it.
        /// </summary>
        bool runAllowed;

        string BarcodeInbox;
        object inboxLock = new object();

        public CheckSN(TestSet Set, string Name, string Description, string[] Args)
          : base(Set, Name, Description, Args)
        {
            lcsFrame = new CheckSNFrame(this);
            
            stFrame = new VSUserControl(this, 0, null, lcsFrame, UserControlHeightMode.Fixed);
        }

        internal void onButtonClick(CheckSNFrame.ButtonKind btn)
        {
            switch (btn)
            {
                case CheckSNFrame.ButtonKind.Exit:
                    runAllowed = false;
                    break;
            }
        }

        internal void OnBarCode(string barcode)
        {
            lock (inboxLock)
            {
                // Only the latest barcode is kept, so a second scan before the next poll replaces
                // the first one unchecked.
                BarcodeInbox = barcode;
            }
        }

        void CheckBarCode(string barcode)
        {
            bool? genuine;

            string vendor;
            string devType;
            Diameters diameter;
            int unitNum;
            var valid = false;
            string dash = "---------------";

            var err = ts.CheckBarcode(barcode, out devType, out diameter, out vendor, out unitNum, out valid, out genuine);
            

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Корректность формата: " + (valid ? "OK" : "FAIL"));
            string strGenuine = "?";

            // A null result means authenticity was not determined, and the report shows "?".
            if (genuine != null)
                strGenuine = (genuine == true) ? "OK" : "ПОДДЕЛКА";
            sb.AppendLine("Проверка подлинности: " + strGenuine);
            if (valid)
            {
                sb.AppendLine(dash);
                sb.AppendLine("Код устройства:   \t" + devType);
                sb.AppendLine("Диаметр (DN):     \t" + diameter.ToString());
                sb.AppendLine("Код производителя:\t" + vendor);
                // The "0000" format pads the factory number to four digits, so 37 becomes "0037".
                sb.AppendLine("Заводской номер:  \t" + unitNum.ToString("0000"));
                sb.AppendLine(dash);
            }
            else
                sb.AppendLine("\r\nОшибка: " + err);
        
            // BeginInvoke queues the frame update on the form's thread without waiting, so the
            // poll loop goes on.
            MainForm.Instance.BeginInvoke(new Action(() =>
            {
                lcsFrame.OnChecked(genuine, sb.ToString());
            }));
        }

        override protected void InternalExecute()
        {

            runAllowed = true;
            BarcodeInbox = null;
            // The cast throws InvalidCastException if the owning set is of another type.
            ts = (NORTATRA410TestSet)OwnerSet;

            lcsFrame.SetEnabled(true);
            try
            {
                while (runAllowed)
                {
                    Sleep(100);
                    lock (inboxLock)
                    {
                        if (!string.IsNullOrEmpty(BarcodeInbox))
                        {
                            // The check runs while the lock is held, so OnBarCode callers wait
                            // until it finishes.
                            CheckBarCode(BarcodeInbox);
                            BarcodeInbox = null;
                        }
                    }
                }
            }
            finally
            {
                lcsFrame.SetEnabled(false);
            }
        }
    }
}
