/*
 * Checks that a device's coefficients match the signed QR label printed for it. InternalExecute
 * reads the serial number and the KZ, KV, KN and ZS2 tags from the device, then polls every 100 ms
 * for a code delivered by OnBarCode under inboxLock. parseQR undoes the character shift, splits
 * the fields and verifies the RSA signature with the licensee's public key from the key file.
 * showCoeffs then compares the serial number and coefficients with the device values and either
 * confirms them or fails the test. The Exit button ends the wait without a failure.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Xml;
using System.Windows.Forms;

using Galsanor.Comms.Protocols;
using Galsanor.Utils;

namespace Technolog.Solnelix
{
	public class CheckCoeffs: Test
	{
		#region test parameters

		[Parameter( Name = "файл открытых ключей лицензиатов", ExtraParams = "файл открытых ключей(*.xkeys) | *.xkeys", Editor = EditorKind.FileSelector )]
		public RelativeFilename rsaPubFile;

		#endregion

		#region visual componets

		private VSLabel stConnectDevice;
		private VSUserControl stFrame;

		#endregion

		private CheckCoeffsFrame lcsFrame;

		private NORTATRA410TestSet ts;
		/// <summary>
		/// Cleared by the Exit button or after a genuine label has been checked; this ends the wait
		/// loop.
		/// </summary>
		private bool runAllowed;

		private object inboxLock = new object();
		/// <summary>
		/// Holds the latest scanned code; a new scan overwrites one not yet processed.
		/// </summary>
		private string codeInbox;

		/// <summary>
		/// Stored as ZS2 when the label has no ZS2 field, and accepted against any device value.
		/// </summary>
		private const string NO_ZS2 = "#н/д";

		/// <summary>
		/// Null until the device serial number is read, and stays null if reading the device fails.
		/// </summary>
		private int? dev_sn;

		private string dev_kV;
		private string dev_kN;
		private string dev_kZ;
		private string dev_ZS2;

		public CheckCoeffs( TestSet Set, string Name, string Description, string[] Args )
			: base( Set, Name, Description, Args )
		{
			stConnectDevice = new VSLabel( this, 0, "Чтение коэффициентов из прибора", "" );

			stFrame = new VSUserControl( this, 1, null,
										 lcsFrame = new CheckCoeffsFrame( this ),
										 UserControlHeightMode.Fixed );
		}

		internal void onButtonClick( CheckCoeffsFrame.ButtonKind btn )
		{
			switch ( btn )
			{
				case CheckCoeffsFrame.ButtonKind.Exit:
					runAllowed = false;
					break;
			}
		}

		internal void OnBarCode( string barcode )
		{
			lock ( inboxLock )
			{
				codeInbox = barcode;
			}
		}

		string loadKey( int licenseeCode )
		{
			XmlDocument doc = new XmlDocument();
			doc.XmlResolver = null;
			doc.Load( rsaPubFile.ToString() );

			// The key is chosen by licensee code; for example, code 1 reads
			// Keys/Licensee1/RSAKeyValue, and its outer XML is the form FromXmlString expects.
			XmlElement key = doc.SelectSingleNode( $"Keys/Licensee{licenseeCode}/RSAKeyValue" ) as XmlElement;

			if ( key == null )
				throw new Exception( $"ошибка загрузки асимметричного ключа лицензиата с кодом {licenseeCode}" );

			return key.OuterXml;
		}

		public class coeffLabelData
		{
			public string devCode;
			public int licensee;
			public int sn;
			public string date;
			public string kZ;
			public string kV;
			public string kN;
			public string ZS2;
			public bool genuine;
		}

		//парсим qr-код
		coeffLabelData parseQR( string qr, out string err )
		{
			qr = qr.Trim();
			err = "";

			try
			{
				// уменьшаем ёмакость qr-кода,
				// сдвигом влево вложенных в него латинских букв и цифр
				string qrkey = Conversions.ROT_N( qr, -1 );

				//распарсиваем
				string[] qrItems = qrkey.Split( '|' );

				//в QR-коде должно быть 8-9 полей
				//410|1|90022|20161120|2075|4938|5857|D4056376|<подпись в base64>
				if ( qrItems.Length < 8 || qrItems.Length > 9
					 || qrItems[ 0 ] != "410" || !int.TryParse( qrItems[ 1 ], out int licensee )
					 || !int.TryParse( qrItems[ 2 ], out int sn ) )
				{
					err = "некорректный формат";
					return null;
				}

				coeffLabelData cd = new coeffLabelData();
				cd.devCode = qrItems[ 0 ];
				cd.licensee = licensee;
				cd.sn = sn;
				cd.date = qrItems[ 3 ];
				cd.kZ = qrItems[ 4 ];
				cd.kV = qrItems[ 5 ];
				cd.kN = qrItems[ 6 ];
				// With nine fields, field 7 is ZS2; with eight fields, field 7 is already the
				// signature, so ZS2 is marked absent.
				if ( qrItems.Length == 9 )
					cd.ZS2 = qrItems[ 7 ];
				else
					cd.ZS2 = NO_ZS2;

				// The signature is the last field in both layouts.
				string key64 = qrItems[ qrItems.Length - 1 ];

				//подпись должна занимать 1024 бита (128 байт)
				byte[] keyBin = Convert.FromBase64String( key64 );
				if ( keyBin.Length != 128 )
				{
					err = "некорректный формат";
					return null;
				}

				//входная строка для проверки подлинности
				//410|1|90022|20161120|2075|4938|5857|D4056376|
				string data = qrkey.Substring( 0, qrkey.Length - key64.Length );

				// The signed data keeps the trailing '|' before the signature; loadKey throws for
				// an unknown licensee, and the catch below reports that message.
				string xml = loadKey( licensee );

				RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
				rsa.FromXmlString( xml );

				// VerifyData hashes the ASCII bytes with SHA-1 and checks the signature; a false
				// result marks the label as not genuine instead of failing the parse.
				cd.genuine = rsa.VerifyData( Encoding.ASCII.GetBytes( data ), new SHA1CryptoServiceProvider(), keyBin );

				return cd;
			}
			catch ( Exception X )
			{
				// Any failure, including bad Base64 or a missing key, becomes an error text and a
				// null result, so the wait loop keeps going.
				err = X.Message;
				return null;
			}
		}

		void showCoeffs( coeffLabelData cd )
		{
			StringBuilder strbld = new StringBuilder( "Анализ QR-кода:\r\n" );
			string dashedLine = "-------------------------------";

			strbld.AppendLine( dashedLine );
			strbld.AppendLine( "Код устройства:  " + cd.devCode );
			strbld.AppendLine( "Код лицензиата:  " + cd.licensee );
			strbld.AppendLine( "Заводской номер: " + cd.sn.ToString( ts.SerialNoDisplayFormat ) );
			strbld.AppendLine( "Дата:            " + cd.date );
			strbld.AppendLine( dashedLine );
			strbld.AppendLine( "проверка подлинности: ЭЦП верна" );

			lcsFrame.SetText( lcsFrame.textBoxResult, strbld.ToString() );

			#region show label data

			// The serial-number check and the coefficient comparison are skipped when the device
			// could not be read (dev_sn is null); the label's data are still shown, and the test
			// then fails.
			if ( dev_sn != null && dev_sn.Value != cd.sn )
				throw new ETestFailure( "серийный номер прибора не соответствует содержимому QR-кода" );

			// Grid column 1 holds the label values in rows kZ, kV, kN and ZS2, and column 2 holds
			// the device values; the update goes through Invoke because this runs on the test
			// thread.
			lcsFrame.Invoke( new MethodInvoker( () =>
			{
				lcsFrame.grid[ 1, 0 ].Value = cd.kZ;
				lcsFrame.grid[ 1, 1 ].Value = cd.kV;
				lcsFrame.grid[ 1, 2 ].Value = cd.kN;
				lcsFrame.grid[ 1, 3 ].Value = cd.ZS2;
			} ) );

			#endregion

			#region make comparison with eeprom data

			if ( dev_sn != null )
			{
				// Values are compared as strings, so they must match character for character.
				if ( cd.kZ.Equals( dev_kZ ) && cd.kV.Equals( dev_kV ) && cd.kN.Equals( dev_kN ) )
				{
					if ( cd.ZS2 == NO_ZS2 || cd.ZS2 == dev_ZS2 )
					{
						//OK!
						MessageBoxInvoke( "коэффициенты в приборе соответствуют содержащимся в этикетке",
										  MessageBoxButtons.OK, MessageBoxIcon.Asterisk );
					}
					else
						throw new ETestFailure( "коэффициенты прибора не соответствуют содержимому QR-кода" );
				}
				else
					throw new ETestFailure( "коэффициенты прибора не соответствуют содержимому QR-кода" );
			}
			else
				throw new ETestFailure( "коэффициенты прибора не считаны" );

			#endregion
		}

		protected override void InternalExecute()
		{
			runAllowed = true;
			codeInbox = null;
			ts = ( NORTATRA410TestSet )OwnerSet;

			// Reset on every run so values from a previously tested device cannot reach the
			// comparison.
			dev_kZ = dev_kV = dev_kN = dev_ZS2 = null;
			dev_sn = null;

			#region retrieve device data

			stConnectDevice.Activate( "..." );

			try
			{
				//поулчаем от прибора его параметры
				ts.Connect();
				dev_sn = Convert.ToInt32( ts.SerialNumber );

				object[] result = ts.readTags( 0xFF,
											   SysTag.KZ, SysTag.KV,
											   SysTag.KN, SysTag.ZS2_Code );

				dev_kZ = ( string )result[ 0 ];
				dev_kV = ( string )result[ 1 ];
				dev_kN = ( string )result[ 2 ];
				// ZS2 is shown as 8 uppercase hex digits, e.g. 0x1A2B becomes "00001A2B", the same
				// form the label carries.
				dev_ZS2 = ( ( uint )result[ 3 ] ).ToString( "X8" );

				//выводим содержимое тегов в таблицу
				lcsFrame.Invoke( new MethodInvoker( () =>
				{
					lcsFrame.grid[ 2, 0 ].Value = dev_kZ;
					lcsFrame.grid[ 2, 1 ].Value = dev_kV;
					lcsFrame.grid[ 2, 2 ].Value = dev_kN;
					lcsFrame.grid[ 2, 3 ].Value = dev_ZS2;
				} ) );

				stConnectDevice.Text = "OK";
			}
			catch ( Exception X )
			{
				// A read failure is shown but not thrown, so the operator can still scan the label
				// and see its contents.
				stConnectDevice.Text = "ошибка: " + X.Message;
			}
			#endregion

			#region waiting for qr-code

			lcsFrame.SetEnabled( true );

			try
			{
				while ( runAllowed )
				{
					Sleep( 100 );

					// The lock is held while the code is parsed and shown, so OnBarCode waits
					// until processing ends.
					lock ( inboxLock )
					{
						//если были приняты данные из сканера
						if ( !string.IsNullOrEmpty( codeInbox ) )
						{
							string err;
							//парсим
							var coeffs = parseQR( codeInbox, out err );
							// Cleared so the same scan is not processed twice; after an invalid
							// code the loop waits for another scan.
							codeInbox = null;

							if ( coeffs != null )
							{
								if ( coeffs.genuine )
									showCoeffs( coeffs );

								else
								{
									string desc = "содержимое QR-кода не соответствует цифровой подписи (подделка?)";
									lcsFrame.SetText( lcsFrame.textBoxResult, desc );

									throw new ETestFailure( desc );
								}

								//останавливаем тест
								runAllowed = false;
							}
							else
								lcsFrame.SetText( lcsFrame.textBoxResult, "Ошибка: " + err );
						}
					}
				}
			}
			finally
			{
				// The frame is disabled however the loop ends, including by a thrown failure.
				lcsFrame.SetEnabled( false );
			}

			#endregion
		}
	}
}
