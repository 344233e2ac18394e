/*
 * Copies device settings from an XML settings file into the connected device. After connecting,
 * the code checks that the file's TargetDevice attribute matches the device type. It then collects
 * each Tag element's channel, ordinal and value, expands the values through Interpret and sends
 * them in batches of up to 16 through writeTags. If a write in a batch reports an error, the test
 * fails with the names of that batch's failed tags; earlier batches have already been sent.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Windows.Forms;

using Galsanor.Comms.Protocols;
using Galsanor.Comms.Protocols.M4;

namespace Technolog.M4T
{
	public class DatabaseLoader: Test
	{
		[Parameter( Name = "Файл базы данных",
					Description = "Файл с настроечными параметрами прибора",
					ExtraParams = "Файлы БД прибора (*.xdb) | *.xdb",
					Editor = EditorKind.FileSelector )]
		public RelativeFilename databaseFile;

		[Parameter( Name = "Формат параметра ИД" )]
		public string idFormat;

		private VSLabel stConnect;
		private VSLabel stParameter;
		private VSProgressBar stLoadProgress;

		/// <summary>
		/// True when exactly one argument was given and it equals "pbd" in any letter case.
		/// </summary>
		bool povBd;

		/// <summary>
		/// Marker for "no value". Interpret compares the trimmed, lower-cased input against it, and
		/// the status line shows it for tags whose value is null.
		/// </summary>
		const string NULL_VALUE = "#н/д";

		M4TestSet ts;

		public DatabaseLoader( TestSet Set, string Name, string Description, string[] Args )
			: base( Set, Name, Description, Args )
		{
			stConnect = new VSLabel( this, 0, "соединение", "" );
			stParameter = new VSLabel( this, 1, "параметр", "" );
			stLoadProgress = new VSProgressBar( this, 2, "загрузка" );

			povBd = Args.Length == 1 && Args[ 0 ].ToLower() == "pbd";
		}

		//перекладываем данные из файла БД в прибор
		protected override void InternalExecute()
		{
			ts = OwnerSet as M4TestSet;

			stConnect.Activate( "..." );
			ts.Connect();
			stConnect.Text = "OK";

			stParameter.Active = true;
			stParameter.Text = "...";

			XmlDocument doc = new XmlDocument();
			// A null resolver keeps the loader from fetching external DTDs or entities named in
			// the file.
			doc.XmlResolver = null;
			doc.Load( databaseFile.ToString() );
			XmlElement systags = doc.SelectSingleNode( "TagList" ) as XmlElement;

			// Checked before any write, so a file made for another device type never reaches the
			// device.
			if ( systags.Attributes[ "TargetDevice" ].Value != ts.TargetDeviceName )
				throw new Exception( "несоответствие файла базы данных типу прибора" );

			XmlNodeList tags = systags.GetElementsByTagName( "Tag" );

			stLoadProgress.Active = true;
			List<TagWriteData> twd = new List<TagWriteData>();
			List<string> tagNames = new List<string>();

			for ( int ctag = 0; ctag < tags.Count; ctag++ )
			{
				// <Tag Channel="215" Ordinal="2077" Type="Float32" Editor="Float" Name="Разрядность АЦП" Value="2" ></Tag>
				XmlElement x = tags[ ctag ] as XmlElement;
				TagWriteData tagwr = new TagWriteData();
				tagwr.channel = Convert.ToByte( x.GetAttribute( "Channel" ) );
				tagwr.ordinal = Convert.ToUInt16( x.GetAttribute( "Ordinal" ) );

				string paramID = x.GetAttribute( "Name" );

				string paramValue = x.GetAttribute( "Value" );

				CheckCancel();

				//метод Interpret возвращает строку,
				//которую TestDesk сам преобразует в нужный тип
				//если пришел null, то писать значение не нужно
				string val = Interpret( paramValue );
				// An empty string from Interpret is treated the same as null.
				if ( string.IsNullOrEmpty( val ) ) val = null;

				stParameter.Text = tagwr.channel.ToString() + " " + paramID + " = " + ( val == null ? NULL_VALUE : val);
				tagNames.Add( paramID );

				tagwr.value = val;

				twd.Add( tagwr );

				// Flushes after every 16 tags and once more at the last tag; for example, 40 tags
				// go out as 16, 16 and 8.
				if ( twd.Count == 16 || ctag == tags.Count - 1 )
				{
					var res = ts.writeTags( 0xFF, twd.ToArray(), M4TestSet.WriteOptions.DontThrowOnWriteError );
					string err = "";

					// res, twd and tagNames share indexes, so a non-null entry in res marks the
					// tag at the same position as failed.
					for (int i = 0; i < res.Length; i++)
					{
						if(res[i] != null)
						{
							stParameter.Text = tagNames[i] + " = " + twd[i].value?.ToString();
							err += tagNames[i] + "\r\n";
						}
					}

					// Both lists are emptied so the next batch starts at index 0, which keeps res
					// indexes aligned with tagNames.
					twd.Clear();
					tagNames.Clear();

					if (err.Length > 0) throw new ETestFailure( "Ошибка записи параметров:\r\n" + err );
					// Progress counts the tags handled so far; with 40 tags the first batch ends
					// at ctag 15 and shows 100*16/40 = 40.
					stLoadProgress.Progress = ( int )( 100.0 * ( ctag + 1 ) / tags.Count );
				}
			}
		}

		/// <summary>
		/// Интерпретация значения параметра из файла БД
		/// </summary>
		/// <param name="param">строка из файла БД со значением параметра</param>
		/// <returns>Значение для записи в прибор или null, если запись не требуется</returns>
		string Interpret( string param )
		{
			// The match ignores case and surrounding spaces, so " #Н/Д " also means no value.
			if ( param.ToLower().Trim() == NULL_VALUE )
			{
				//such result means that we can skip int param set
				//it essentialy allows skipping optional parameters
				return null;
			}

			// Only strings of three or more characters wrapped in percent signs are tokens;
			// anything else, including "%%", is returned unchanged.
			if ( param.Length < 3 || !param.StartsWith( "%" ) || !param.EndsWith( "%" ) )
			{
				return param;
			}

			string enclosedParam = param.Substring( 1, param.Length - 2 );
			int idVal;

			switch ( enclosedParam )
			{
				case "current_time":
					return DateTime.Now.ToString( "HH-mm-ss" );

				case "current_date":
					return DateTime.Now.ToString( "dd-MM-yy" );

				// The serial number must parse as an int; it is formatted with idFormat after the
				// switch.
				case "serial_number":
					if(!int.TryParse(Convert.ToString(ts.SerialNumber), out idVal))
						throw new Exception($"некорректный серийный номер устройства: '{ts.SerialNumber}'");
					break;

				default:
					throw new Exception( "неизвестный тэг в описании БД :'" + param + "'" );
			}

			// Without a format the number is written plainly, and "0" is stored back into
			// idFormat; with idFormat "00000", serial 42 becomes "00042".
			if ( string.IsNullOrEmpty( idFormat ) ) idFormat = "0";
			return idVal.ToString( idFormat );
		}
	}
}
