/*
 * Sets the stand's reference frequency F0 through the SKS6 interface and switches it to F mode. It
 * then polls the device's F1 tag once a second, taking up to 16 readings and stopping as soon as a
 * value falls within nr_F1. Each reading is shown in the one-row results table and kept in the F1
 * result. If the last reading is still out of range, the row is flagged with "!" and the test
 * fails.
 */
using System;

using Galsanor.Comms.Protocols;

namespace Technolog.M4T
{
    class TimeMeasure: Test
    {
		const ushort TAG_F1 = 0x2000;
        #region test parameters

		[Parameter( Name = "СКС6 мера F0", Editor = EditorKind.SKS6_F )]
		public double sks_F0;

		[Parameter( Name = "Диапазон F1" )]
		public FloatRange nr_F1;

		#endregion

		#region test results

		[Result( Description = "Измеренное значение F1" )]
		public string F1;

		#endregion

		#region visuals

		private VSLabel stSks;
		private VSProgressBar stWait;

		private ResultsTableFrame cFrame;
		private VSUserControl stResults;

		#endregion

		private M4TestSet ts;
        public TimeMeasure( TestSet Set, string Name, string Description, string[] Args )
            : base( Set, Name, Description, Args )
        {
			stSks = new VSLabel( this, 0, "Установка мер стенда СКС6", "" );
			stWait = new VSProgressBar( this, 1, "Ожидание результатов измерений" );

			cFrame = new ResultsTableFrame(
									new string[] { "", "Диапазон", "Фактическое", "!" },
									new int[] { 80, 100, 100, 30 },
									1 );

			stResults = new VSUserControl( this, 2, null, cFrame, UserControlHeightMode.Fixed );
		}

		float readF1()
		{
			var F1 = ( float )ts.readTag( 0xFF, 0, TAG_F1 );
			// The format has as many decimal places as the range specifies; with 3 it is "0.000".
			var result = F1.ToString( "0." + new string( '0', nr_F1.FractionalDigits ) );
			cFrame.SetCell( 2, 0, result );
			this.F1 = result;

			return F1;
		}

        protected override void InternalExecute()
        {
			ts = OwnerSet as M4TestSet;

			cFrame.ResetVisuals();

			cFrame.SetCell( 0, 0, "F1" );
			cFrame.SetCell( 1, 0, nr_F1.ToString() );

			stSks.Active = true;
			stSks.Text = "...";

			ts.OpenSks();
			ts.sks6.Set_F( 0, sks_F0 );
			ts.sks6.SwitchFNMode( Sks.FNMode.F );

			stSks.Text = "F0=" + sks_F0.ToString() + " Гц";

			ts.Connect();

			stWait.Active = true;

			float F1 = 0;

			for ( int i = 0; i < 16; i++ )
			{
				Sleep( 1000 );

				F1 = readF1();
				// Integer arithmetic: the first reading shows 6 and the 16th shows 100.
				stWait.Progress = ( i + 1 ) * 100 / 16;

				if ( nr_F1.Check( F1 ) )
					break;
			}

			stWait.Progress = 100;
			stResults.Active = true;

			if ( !nr_F1.Check( F1 ) )
			{
				cFrame.SetCell( 3, 0, "!" );
				cFrame.RefreshGrid();
				throw new ETestFailure( "Выход измерений за границы диапазона" );
			}
		}
	}
}
