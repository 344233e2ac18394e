/*
 * Reads the device's diagnostic tag 0x2026 and shows its raw bytes as hex text. InternalExecute
 * connects through the owning M4TestSet, reads from device address 0xFF on channel 0, and writes
 * the dump into the frame on its tab. GetDiagnostics does the same read through a caller-supplied
 * M4Protocol and device number and returns the text instead. It also adds one line for each flag
 * number below 64 reported by FlagNumbers, taking the line's text from the matching bit_N
 * parameter by reflection. The parameter field names are what that lookup searches for.
 */
using System;
using System.Linq;
using System.Text;

using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Meters;

namespace Technolog.M4T
{
	class Diagnostics: Test
    {
        #region test parameters

        /// <summary>
        /// Operator-set texts for bits 0 to 63. GetDiagnostics finds each one by the exact name
        /// "bit_" plus the bit number, so renaming a field or making it non-public breaks the
        /// lookup.
        /// </summary>
        [Parameter( Name = "описание бита 0" )]
        public string bit_0;

        [Parameter( Name = "описание бита 1" )]
        public string bit_1;

        [Parameter( Name = "описание бита 2" )]
        public string bit_2;

        [Parameter( Name = "описание бита 3" )]
        public string bit_3;

        [Parameter( Name = "описание бита 4" )]
        public string bit_4;

        [Parameter( Name = "описание бита 5" )]
        public string bit_5;

        [Parameter( Name = "описание бита 6" )]
        public string bit_6;

        [Parameter( Name = "описание бита 7" )]
        public string bit_7;

        [Parameter( Name = "описание бита 8" )]
        public string bit_8;

        [Parameter( Name = "описание бита 9" )]
        public string bit_9;

        [Parameter( Name = "описание бита 10" )]
        public string bit_10;

        [Parameter( Name = "описание бита 11" )]
        public string bit_11;

        [Parameter( Name = "описание бита 12" )]
        public string bit_12;

        [Parameter( Name = "описание бита 13" )]
        public string bit_13;

        [Parameter( Name = "описание бита 14" )]
        public string bit_14;

        [Parameter( Name = "описание бита 15" )]
        public string bit_15;

        [Parameter( Name = "описание бита 16" )]
        public string bit_16;

        [Parameter( Name = "описание бита 17" )]
        public string bit_17;

        [Parameter( Name = "описание бита 18" )]
        public string bit_18;

        [Parameter( Name = "описание бита 19" )]
        public string bit_19;

        [Parameter( Name = "описание бита 20" )]
        public string bit_20;

        [Parameter( Name = "описание бита 21" )]
        public string bit_21;

        [Parameter( Name = "описание бита 22" )]
        public string bit_22;

        [Parameter( Name = "описание бита 23" )]
        public string bit_23;

        [Parameter( Name = "описание бита 24" )]
        public string bit_24;

        [Parameter( Name = "описание бита 25" )]
        public string bit_25;

        [Parameter( Name = "описание бита 26" )]
        public string bit_26;

        [Parameter( Name = "описание бита 27" )]
        public string bit_27;

        [Parameter( Name = "описание бита 28" )]
        public string bit_28;

        [Parameter( Name = "описание бита 29" )]
        public string bit_29;

        [Parameter( Name = "описание бита 30" )]
        public string bit_30;

        [Parameter( Name = "описание бита 31" )]
        public string bit_31;

        [Parameter( Name = "описание бита 32" )]
        public string bit_32;

        [Parameter( Name = "описание бита 33" )]
        public string bit_33;

        [Parameter( Name = "описание бита 34" )]
        public string bit_34;

        [Parameter( Name = "описание бита 35" )]
        public string bit_35;

        [Parameter( Name = "описание бита 36" )]
        public string bit_36;

        [Parameter( Name = "описание бита 37" )]
        public string bit_37;

        [Parameter( Name = "описание бита 38" )]
        public string bit_38;

        [Parameter( Name = "описание бита 39" )]
        public string bit_39;

        [Parameter( Name = "описание бита 40" )]
        public string bit_40;

        [Parameter( Name = "описание бита 41" )]
        public string bit_41;

        [Parameter( Name = "описание бита 42" )]
        public string bit_42;

        [Parameter( Name = "описание бита 43" )]
        public string bit_43;

        [Parameter( Name = "описание бита 44" )]
        public string bit_44;

        [Parameter( Name = "описание бита 45" )]
        public string bit_45;

        [Parameter( Name = "описание бита 46" )]
        public string bit_46;

        [Parameter( Name = "описание бита 47" )]
        public string bit_47;

        [Parameter( Name = "описание бита 48" )]
        public string bit_48;

        [Parameter( Name = "описание бита 49" )]
        public string bit_49;

        [Parameter( Name = "описание бита 50" )]
        public string bit_50;

        [Parameter( Name = "описание бита 51" )]
        public string bit_51;

        [Parameter( Name = "описание бита 52" )]
        public string bit_52;

        [Parameter( Name = "описание бита 53" )]
        public string bit_53;

        [Parameter( Name = "описание бита 54" )]
        public string bit_54;

        [Parameter( Name = "описание бита 55" )]
        public string bit_55;

        [Parameter( Name = "описание бита 56" )]
        public string bit_56;

        [Parameter( Name = "описание бита 57" )]
        public string bit_57;

        [Parameter( Name = "описание бита 58" )]
        public string bit_58;

        [Parameter( Name = "описание бита 59" )]
        public string bit_59;

        [Parameter( Name = "описание бита 60" )]
        public string bit_60;

        [Parameter( Name = "описание бита 61" )]
        public string bit_61;

        [Parameter( Name = "описание бита 62" )]
        public string bit_62;

        /// <summary>
        /// Highest described bit; flag numbers of 64 and above are filtered out before the lookup.
        /// </summary>
        [Parameter( Name = "описание бита 63" )]
        public string bit_63;

        #endregion

        #region visuals

        /// <summary>
        /// Hosts dFrame, the text frame that InternalExecute writes its dump into.
        /// </summary>
        private VSUserControl stMemo;

        #endregion

        /// <summary>
        /// Tag number of the diagnostic data block read by both methods.
        /// </summary>
        const UInt16 TAG_DIAGNOSTIC_INFO = 0x2026;

        /// <summary>
        /// Assigned once in the constructor and shared with stMemo.
        /// </summary>
        private DiagnosticsFrame dFrame;
		private M4TestSet ts;
        public Diagnostics( TestSet Set, string Name, string Description, string[] Args )
            : base( Set, Name, Description, Args )
		{
			// The frame is created inline, so dFrame refers to the same control that stMemo
			// displays.
			stMemo = new VSUserControl( this, 0, "", dFrame = new DiagnosticsFrame(), UserControlHeightMode.Fixed );
		}

        protected override void InternalExecute()
        {
			ts = OwnerSet as M4TestSet;

			// Connect must come before readTag; its exceptions are not caught here and fail the
			// test.
			ts.Connect();

			//считываем значение диагностического тэга
			var data = ( byte[] )ts.readTag( 0xFF, 0, TAG_DIAGNOSTIC_INFO );

			// A header line followed by the bytes; for example, bytes 01 A0 00 are rendered as "01
			// A0 00" once BitConverter's dashes are replaced with spaces.
			StringBuilder strbuilder = new StringBuilder( "----- Диагностическая информация -----\r\n" );
			strbuilder.AppendLine( BitConverter.ToString( data ).Replace( "-", " " ) );

			//выводим на вкладку ошибки
			dFrame.SetText( strbuilder.ToString() );
		}

		/// <summary>
		/// Диагностика прибора nt: тег диагностики и его установленные биты с описаниями из
		/// параметров этого теста
		/// </summary>
		public string GetDiagnostics( M4Protocol proto, byte nt )
		{
			// ReadTags takes parallel arrays of channels and tags; new int[1] supplies channel 0
			// for the one tag, and element 0 of the result is that tag's value, cast to a byte
			// array.
			var data = ( byte[] )proto.ReadTags( nt, new int[ 1 ], new int[] { TAG_DIAGNOSTIC_INFO } )[ 0 ];
			StringBuilder strbuilder = new StringBuilder( "----- Диагностическая информация -----\r\n" );
			strbuilder.AppendLine( BitConverter.ToString( data ).Replace( "-", " " ) );
			// Each listed bit gets its text from the bit_N field; a field left null prints nothing
			// after the colon, giving e.g. "бит 5: ".
			foreach ( int bit in Galsanor4M.FlagNumbers( data ).Where( b => b < 64 ) )
				strbuilder.AppendLine( string.Format( "бит {0}: {1}", bit, GetType().GetField( "bit_" + bit ).GetValue( this ) ) );
			return strbuilder.ToString();
		}
	}
}
