using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using Galsanor.WinUtils;
using Galsanor.Comms.Connections;

namespace Technolog {
	/// <summary>
	/// Класс настроек программы
	/// </summary>
	[System.Serializable]
	public class Settings {
		/// <summary>
		/// Шаблон имени отчёта по умолчанию
		/// </summary>
		internal const string defReportNameTemplate = "$(Techno)\\Reports\\$(DeviceName)_$(DeviceSerial).fpx";
		private const string XC_ELEMENT = "VerificationConditions";
		private const string XC_TEMPERATURE = "AmbientTemperature";
		private const string XC_HUMIDITY = "RelativeHumidity";
		private const string XC_PRESSURE = "AtmosphericPressure";
		/// <summary>
		/// Индентификатор рабочего места
		/// </summary>
		[Parameter(Name = "Рабочее место")]
		public string WorkplaceID { get; set; } = "ТЕСТ001";
		/// <summary>
		/// Имя оператора
		/// </summary>
		[Parameter(Name = "Оператор")]
		public string Operator { get; set; } = "";
		/// <summary>
		/// Список имён операторов
		/// </summary>
		public List<string> OperatorsList { get; set; } = new List<string>();
		/// <summary>
		/// Профиль испытаний
		/// </summary>
		[Parameter(Name = "Профиль")]
		public string Profile { get; set; } = "";
		/// <summary>
		/// Сохранять ли отчёт по тестированию по завершении
		/// </summary>
		[Parameter(Name = "Сохранять отчёты")]
		public bool SaveLogs { get; set; }  = true;
		/// <summary>
		/// Выводить ли сообщение об успешном завершении тестирования
		/// </summary>
		[Parameter(Name = "Сообщение об успешном завершении проверок")]
		public bool ConfirmSuccess { get; set; } = false;
		/// <summary>
		/// Допинфо в отчёте
		/// </summary>
		[Parameter(Name = "ДопИнфо")]
		public string ExtraInfo { get; set; } = "";
		/// <summary>
		/// Продолжать ли тестирование после появления в процессе прохождения ошибок
		/// </summary>
		[Parameter(Name = "Продолжать выполнение тестов после ошибок")]
		public bool ContinueOnError { get; set; } = false;
		/// <summary>
		/// Шаблон формирования имени файла отчёта
		/// </summary>
		[Parameter(Name = "Шаблон имени отчёта")]
		public string ReportNameTemplate { get; set; } = defReportNameTemplate;
		/// <summary>
		/// Порядковый номер отчёта
		/// </summary>
		[Parameter(Name = "Порядковый номер отчёта")]
		public int ReportSequenceNo { get; set; }
		/// <summary>
		/// Имя файла с условиями тестирования
		/// </summary>
		[Parameter(Name = "Файл с условиями поверки")]
		public string ConditionsXML { get; set; } = "$(Techno)\\Conditions.xml";
		/// <summary>
		/// считываются значения из файла ConditionsXML
		/// </summary>
		[Parameter(Name = "Использовать файл с условиями")]
		public bool UseConditionsXML { get; set; }
		/// <summary>
		/// Температура
		/// </summary>
		[Parameter(Name = "Температура")]
		public string Temperature { get; set; } = "23";
		/// <summary>
		/// Влажность
		/// </summary>
		[Parameter(Name = "Влажность")]
		public string Humidity { get; set; } = "50";
		/// <summary>
		/// Давление
		/// </summary>
		[Parameter(Name = "Давление")]
		public string Pressure { get; set; } = "95";
		/// <summary>
		/// Код производителя
		/// </summary>
		[Parameter(Name = "Код производителя")]
		public int ManufacturerCode { get; set; }
		/// <summary>
		/// Reads settings from XML; when UseConditionsXML is set, the temperature, humidity and
		/// pressure from that file replace the stored values.
		/// </summary>
		public static Settings Load(string filename) {
         System.IO.StreamReader sr = System.IO.File.OpenText(filename);
         try {
            System.Xml.Serialization.XmlSerializer xs = new XmlSerializer(typeof(Settings));
            var _settings = (Technolog.Settings)xs.Deserialize(sr);
            if (_settings.UseConditionsXML) {
               // A broken conditions file does not stop loading: a warning is shown and the values
               // from the settings are kept.
               try {
                  string t, h, p;
                  LoadConditionsXml(_settings.ConditionsXML, out t, out h, out p);
                  _settings.Temperature = t;
                  _settings.Humidity = h;
                  _settings.Pressure = p;
               } catch (Exception exc) {
                  System.Windows.Forms.MessageBox.Show(string.Format("ошибка загрузки условий поверки из файла '{0}': {1}\r\nБудут использованы значения из настроек программы", _settings.ConditionsXML, exc.Message),
                                                       System.Windows.Forms.Application.ProductName,
                                                       System.Windows.Forms.MessageBoxButtons.OK,
                                                       System.Windows.Forms.MessageBoxIcon.Warning);
               }
            }
            return _settings;
         } finally {
            // The reader is closed even when deserialization throws.
            sr.Close();
         }
		}
		/// <summary>
		/// Сохраняет параметры в файл настроек
		/// </summary>
		/// <param name="filename">имя файла</param>
		public void Save(string filename) {
			StreamWriter sw = File.CreateText(filename);
			try {
				Type _type = this.GetType();
				if (_type.IsSerializable) {
					XmlSerializer xs = new XmlSerializer(_type);
					xs.Serialize(sw, this);
				}
			} finally {
				// The writer is closed even when serialization throws.
				sw.Close();
			}
		}
		/// <summary>
		/// Загружает условия поверки из XML-файла
		/// </summary>
		/// <param name="filename">XML-файла с условиями поверки</param>
		private static void LoadConditionsXml(string filename, out string temperature, out string humidity, out string pressure) {
			System.Xml.XmlDocument doc = new XmlDocument();
			// With no resolver, external DTDs and entities are not fetched while loading.
			doc.XmlResolver = null;
			// The file name may hold macros such as $(Techno), which are expanded before loading.
			doc.Load(ExpandFilenameTempate(filename));
			XmlAttribute temperatureAttrib = (XmlAttribute)doc.SelectSingleNode(XC_ELEMENT + @"/@" + XC_TEMPERATURE);
			XmlAttribute humidityAttrib = (XmlAttribute)doc.SelectSingleNode(XC_ELEMENT + @"/@" + XC_HUMIDITY);
			XmlAttribute pressureAttrib = (XmlAttribute)doc.SelectSingleNode(XC_ELEMENT + @"/@" + XC_PRESSURE);
			// All three attributes must exist on the root element, otherwise the whole file is
			// rejected.
			if (temperatureAttrib == null || humidityAttrib == null || pressureAttrib == null)
				throw new System.Exception("нарушена структура файла");
			temperature = temperatureAttrib.Value;
			humidity = humidityAttrib.Value;
			pressure = pressureAttrib.Value;
		}
		/// <summary>
		/// Сохраняет условия поверки в XML-формате
		/// </summary>
		/// <param name="Filename">имя файла</param>
		internal static void SaveConditionsXML(string Filename, string Temperature, string Humidity, string Pressure) {
			// Writes the same element and attribute names that LoadConditionsXml reads, so saved
			// files can be loaded back.
			XmlDocument doc = new XmlDocument();
			XmlNode declNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
			doc.AppendChild(declNode);
			XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement(XC_ELEMENT));
			root.SetAttribute(XC_TEMPERATURE, Temperature);
			root.SetAttribute(XC_HUMIDITY, Humidity);
			root.SetAttribute(XC_PRESSURE, Pressure);
			// the name may hold macros such as $(Techno), as when loading
			doc.Save(ExpandFilenameTempate(Filename));
		}

		private static string GetMacroValue(string macroName) {
			// Macro names match without regard to case: $(Techno) and $(TECHNO) are the same.
			string val = macroName.ToLower();
			if (val == "techno") {
				return Program.exePath;
			} else if (val == "workplaceid") {
				return Program.Settings.WorkplaceID;
			} else if (val == "devicename") {
				// Characters that are awkward in a file name are replaced by '_', e.g. "A.1 b"
				// becomes "A_1_b".
				return Program.CurrentTestSet.TargetDeviceName.Replace('.', '_').Replace(',', '_').Replace('\\', '_').Replace('/', '_').Replace('"', '_').Replace(' ', '_').Replace('\'', '_');
			} else if (val == "deviceserial") {
				int res = -1;
				// A serial that is not a number parses as 0, so it gives "00000"; "42" gives
				// "00042".
				int.TryParse(Program.CurrentTestSet.SerialNumber, out res);
				return res.ToString("00000");
			} else if (val == "reportseqno") {
				return Program.Settings.ReportSequenceNo.ToString();
			} else {
				throw new System.Exception("неподдерживаемое макро $(" + macroName + ")");
			}
		}
		/// <summary>
		/// Replaces every $(name) in order; text between macros is copied unchanged. An opening
		/// "$(" with no ")" after it throws, and an unknown name throws from GetMacroValue.
		/// </summary>
		public static string ExpandFilenameTempate(string sTemplate) {
			string result = "";
			string src = sTemplate;
			while (src.Length > 0) {
				int macroStartOfs = src.IndexOf("$(");
				if (macroStartOfs >= 0) {
					int macroEndOfs = src.IndexOf(")", macroStartOfs);
					if (macroEndOfs >= 0) {
						string macroName = src.Substring(macroStartOfs + 2, macroEndOfs - macroStartOfs - 2);
						result += src.Substring(0, macroStartOfs);
						result += GetMacroValue(macroName);
						// Parsing continues after the closing bracket, so a macro value that
						// itself contains "$(" is not expanded again.
						src = src.Substring(macroEndOfs + 1, src.Length - macroEndOfs - 1);
					} else {
						throw new System.Exception("некорректный формат строки с макро");
					}
				} else {
					result += src;
					src = "";
				}
			}
			return result;
		}
	}
}
