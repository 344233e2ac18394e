/*
 * Erases the device's flash memory. The code connects through the owning M4TestSet and sends the
 * format command. It then reads a progress tag until the value reaches 100 percent, and finally
 * reads a result tag and shows it as text. The start, progress and result display items are
 * activated in that order.
 */
#region Using Directives

using System;
using System.Windows.Forms;

using Galsanor;

#endregion

namespace Technolog.M4T
{
	internal class FlashErase : Test
	{
		VSLabel stInit;
		VSProgressBar stProgress;
		VSLabel stResult;

		const int TAG_FORMAT_PROGRESS = 9000;
		const int TAG_FORMAT_RESULT = 9001;
		
		M4TestSet ts;
		
		public FlashErase( TestSet Set, string Name, string Description, string [] Args )
			: base( Set, Name, Description, Args )
		{
			stInit		= new VSLabel( this, VSItem.STATE_INITIALIZING, "запуск", "" );
			stProgress	= new VSProgressBar( this, VSItem.STATE_SEQUENTIAL_1, "инициализация FLASH памяти" );
			stResult	= new VSLabel( this, VSItem.STATE_SEQUENTIAL_2, "результат", "" );
		
		}

		protected override void InternalExecute()
		{
			stInit.Activate( "..." );

			ts = (M4TestSet)OwnerSet;
			ts.Connect(null);
			ts.SendFormatFlashCmd();
			
			stInit.Text = "OK";
			stProgress.Activate();

			int percents;
			// Polls back-to-back with no pause; a reading of 37 keeps looping, and 100 or above
			// moves on.
			do
			{
				percents = Convert.ToInt32(ts.readTag(255, 0, TAG_FORMAT_PROGRESS));
				stProgress.Progress = percents;
			}
			while (percents < 100);

			stResult.Activate("...");

			string res_str = Convert.ToString(ts.readTag(255, 0, TAG_FORMAT_RESULT));

			stResult.Text = res_str;
		}

	}
}
