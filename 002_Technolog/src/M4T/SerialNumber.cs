/*
 * Assigns a manufacturer code and serial number to a device and checks that they took effect. A
 * device whose module ID is shown in angle brackets first gets a new GUID-based ID. The current
 * codes are read and the operator enters the serial number in a modal form shown on the UI thread.
 * The values are written to tags 0x2041 and 0x2040, then the device is reconnected and re-read so
 * the stored values can be compared with what was entered.
 */
using System;
using System.Windows.Forms;

using Galsanor.Comms.Protocols;

namespace Technolog.M4T
{
	class SerialNumber: Test
    {
        public delegate void ShowFormDelegate( Form form );

		#region test parameters

		#endregion

		#region test results

		[Result(Name = "ID модуля", Description = "Идентификатор модуля")]
        public string ModuleId;

		[Result(Name = "Предыдущий код производителя", Description = "Код производителя прибора, до его замены")]
		public string MfgCode;

		[Result(Name = "Предыдущий серийный номер", Description = "Серийный номер прибора, до его замены")]
		public string SerialNo;

		[Result(Name = "Код производителя", Description = "Код производителя прибора")]
		public string NewMfgCode;

		[Result(Name = "Серийный номер", Description = "Серийный номер прибора")]
		public string NewSerialNo;

		#endregion

        #region visuals

        private VSLabel stModuleId;
        private VSLabel stMfgCode;
		private VSLabel stSerialNo;
		private VSLabel stEntryForm;
		private VSLabel stNewMfgCode;
		private VSLabel stNewSerialNo;

        #endregion

        public SerialNumber( TestSet Set, string Name, string Description, string[] Args )
            : base( Set, Name, Description, Args )
        {
            stModuleId = new VSLabel( this, 0, "ID модуля", "" );
            stMfgCode = new VSLabel( this, 1, "Код производителя", "" );
            stSerialNo = new VSLabel( this, 2, "Серийный номер", "" );
			stEntryForm = new VSLabel( this, 3, "Ввод/замена идент-ов", "" );
			stNewMfgCode = new VSLabel( this, 4, "Текущий код производителя", "" );
			stNewSerialNo = new VSLabel( this, 5, "Текущий серийный номер", "" );
		}

        /// <summary>
        /// Runs on the UI thread through Invoke; ShowDialog blocks until the form closes and Invoke
        /// waits for it, so the test thread pauses as well.
        /// </summary>
        void ShowForm( Form f )
        {
            f.ShowDialog();
        }

		protected override void InternalExecute()
		{
			var ts = (M4TestSet)OwnerSet;

			ts.Connect();
			stModuleId.Text = ts.ModuleId;

			// Присваиваем ID модулю '<Новый>'
			if ( ts.ModuleId.StartsWith( "<" ) && ts.ModuleId.EndsWith( ">" ) )
			{
				stModuleId.Activate( "присвоение..." );
				Guid g = Guid.NewGuid(); //генерим новый GUID
				var gdata = g.ToByteArray();
				// The last of the 16 GUID bytes is replaced by Checksum8 over the first 15, and
				// the GUID is rebuilt from the same bytes so ModuleId matches what is written.
				gdata[ gdata.Length - 1 ] = Galsanor.Meters.Galsanor4.Checksum8( gdata, 0, gdata.Length - 1 ); //записываем чексумму в последний байт
				g = new Guid( gdata );

				ts.writeTag( 0xFF, 0, 0x2042, gdata );
				ModuleId = g.ToString();
				// Reconnecting refreshes ts.ModuleId with the newly written value.
				ts.Connect();
			}

			stModuleId.Activate( ts.ModuleId );

            MfgCode = ts.MfgCode;
			stMfgCode.Activate( String.IsNullOrEmpty( MfgCode ) ? "<не присвоен>" : MfgCode );

            SerialNo = ts.SerialNumber;
            // Shown padded to five digits, so "42" appears as "00042"; this label text is also
            // what the entry form starts with.
            stSerialNo.Activate( string.IsNullOrEmpty( SerialNo ) ? "<не присвоен>" : Convert.ToInt32( SerialNo ).ToString( "00000" ) );

			stEntryForm.Activate( "Выполняется..." );

			// A device without a code gets the manufacturer code from program settings.
			Int32 mfgc = string.IsNullOrEmpty( MfgCode ) ? Program.Settings.ManufacturerCode :
														   Convert.ToInt32( MfgCode );

			using ( var entryForm = new SerialNumberEntryForm(
									SerialNumberEntryForm.Options.None,
									mfgc,
									stSerialNo.Text ) )
			{
				MainForm.Instance.Invoke( new ShowFormDelegate( ShowForm ), entryForm );

				if ( entryForm.DialogResult != DialogResult.OK )
				{
					stEntryForm.Text = "Отмена";
					throw new ETestFailure( "Отказ от ввода серийного номера" );
				}

				Int32 serial = Convert.ToInt32( entryForm.SerialNumber );

				ts.Connect();

				UInt32 m4serial = M4TestSet.IntToM4Ident( serial );
				UInt32 m4mfgc = M4TestSet.IntToM4Ident( mfgc );

				try
				{
					// The manufacturer code is written before the serial number; a failure in
					// either becomes an ETestFailure that names which one failed.
					ts.writeTag( 255, 0, 0x2041, m4mfgc );
				}
				catch ( Exception X )
				{
					throw new ETestFailure( "ошибка ввода кода производителя: " + X.Message );
				}

				try
				{
					ts.writeTag( 255, 0, 0x2040, m4serial );
				}
				catch ( Exception X )
				{
					throw new ETestFailure( "ошибка ввода серийного номера: " + X.Message );
				}

				stEntryForm.Text = "Выполнено";

				// Reconnecting re-reads the identifiers from the device for the checks below.
				ts.Connect();
				stNewMfgCode.Activate( String.IsNullOrEmpty( ts.MfgCode ) ? "<не присвоен>" : ts.MfgCode );
				stNewSerialNo.Activate( String.IsNullOrEmpty( ts.SerialNumber ) ? "<не присвоен>" :
																				  ts.SerialNumber );

				// The values are compared as numbers, so leading zeros in the read-back string do
				// not matter.
				if ( ts.MfgCode == "" || Convert.ToInt32( ts.MfgCode ) != mfgc )
					throw new ETestFailure( "ошибка присвоения кода производителя" );

				if ( ts.SerialNumber == "" || Convert.ToInt32( ts.SerialNumber ) != serial )
					throw new ETestFailure( "ошибка присвоения серийного номера" );

				NewMfgCode = ts.MfgCode;
				NewSerialNo = ts.SerialNumber;
			}
		}
	}
}
