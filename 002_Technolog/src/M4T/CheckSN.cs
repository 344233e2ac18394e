/*
 * Runs an interactive barcode check until the operator presses Exit. Scanned codes arrive through
 * OnBarCode into a single lock-guarded slot, and InternalExecute polls that slot every 100 ms.
 * Each code is checked through the owning M4TestSet, then the slot is cleared. A newer scan
 * overwrites one not yet picked up. The frame is enabled only while the loop runs, and results
 * reach it on the UI thread through BeginInvoke.
 */
#region Using Directives

using System;
using System.Text;
using System.Windows.Forms;

using Galsanor;

#endregion

namespace Technolog.M4T
{
	public class CheckSN : Test
	{
		private VSUserControl stFrame;
		private CheckSNFrame lcsFrame;
		private M4TestSet ts;
		private bool runAllowed;
		private string BarcodeInbox;
		private object inboxLock = new object();

		public CheckSN( TestSet Set, string Name, string Description, string[] Args )
			: base( Set, Name, Description, Args )
		{
			// аппаратно независимые элементы интерфейса
			lcsFrame = new CheckSNFrame( this );
			
			stFrame = new VSUserControl( this, 0, null, lcsFrame, UserControlHeightMode.Fixed );
		}

		/// <summary>
		/// Only Exit is handled; it lets InternalExecute leave its loop after the current pass.
		/// </summary>
		internal void onButtonClick(CheckSNFrame.ButtonKind btn)
		{
			switch (btn)
			{
				case CheckSNFrame.ButtonKind.Exit:
					runAllowed = false;
					break;
			}
		}

		/// <summary>
		/// Keeps only the latest code, so a scan that arrives before the loop takes the previous
		/// one replaces it.
		/// </summary>
		internal void OnBarCode(string barcode)
		{
			lock (inboxLock)
			{
				BarcodeInbox = barcode;
			}
		}

		private void CheckBarCode(string barcode)
		{
			string fline = "---------------";
            string s;
            int dn;
            string factory;
            int num;
            bool format_ok;
            // A null value means authenticity could not be decided, and it is shown as "?".
            bool? genuine;

            string message = ts.CheckBarcode(barcode, out  s, out dn, out factory, out num, out format_ok, out genuine);

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Корректность формата: " + (format_ok? "OK": "FAIL"));		
			string vstr = "?";
			if (genuine.HasValue)
				vstr = genuine.Value ? "OK" : "ПОДДЕЛКА";
			sb.AppendLine("Проверка подлинности: " + vstr);
			
			// Parsed fields are printed only for a well-formed code; otherwise the message
			// returned by CheckBarcode is shown.
			if (format_ok)
			{
				sb.AppendLine(fline);
				sb.AppendLine("Код устройства:   \t" + s);
				sb.AppendLine("Диаметр (DN):     \t" + dn);
                sb.AppendLine("Код производителя:\t" + factory);
                sb.AppendLine("Заводской номер:  \t" + num.ToString(ts.SerialNoDisplayFormat));
				sb.AppendLine(fline);
            }
            else
            {
                sb.AppendLine("\r\nОшибка: " + message);
            }

			// This runs on the test's polling thread, so the frame update is queued to the UI
			// thread.
			MainForm.Instance.BeginInvoke((Action)(() => {
				this.lcsFrame.OnChecked(genuine, sb.ToString());}));
		}

        protected override void InternalExecute()
        {
			runAllowed = true;
			// Discards any code scanned before the run started.
			BarcodeInbox = null;
            ts = (M4TestSet)OwnerSet;
			lcsFrame.SetEnabled(true);
			try
            {
				while (runAllowed)
				{
					Sleep( 100 );
					// The check runs while the lock is held, so OnBarCode waits until the slot is
					// cleared.
					lock (inboxLock)
					{
						if (!string.IsNullOrEmpty(BarcodeInbox))
						{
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
