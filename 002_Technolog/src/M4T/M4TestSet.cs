using System;
using System.Linq;
using System.Text.RegularExpressions;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Meters;

namespace Technolog.M4T
{
	/// <summary>
	/// Набор тестов приборов с протоколом M4: подключение по последовательному порту рабочего места.
	/// </summary>
	public abstract class M4TestSet : TestSet
	{
		#region Параметры рабочего места
		[Parameter(StorageType = ParameterStorageType.Local, Name = "Порт прибора", Editor = EditorKind.SerialPort, Description = "Порт к которому подключен прибор")]
		public string devicePort;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Скорость обмена", Editor = EditorKind.BaudRate, Description = "Скорость обмена с прибором")]
		public BaudRate deviceBaudRate = BaudRate.Undefined;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Порт стенда СКС6", Editor = EditorKind.SerialPort, Description = "Порт к которому подключен стенд СКС-6")]
		public string sksPort;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Порт загрузчика", Editor = EditorKind.SerialPort, Description = "Порт загрузчика ПО прибора")]
		public string loaderPort;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Файл ключей серийных номеров", Editor = EditorKind.FileSelector, ExtraParams = "Ключи (*.xml) | *.xml", Description = "Ключи проверки подлинности штрихкодов")]
		public RelativeFilename snKeysFile;
		#endregion

		public enum WriteOptions { None, DontThrowOnWriteError }

		/// <summary>
		/// Команда управления вычислениями: Start - пуск вычислений заново (итоги обнуляются)
		/// </summary>
		public enum CalcControlCode { Start = 1 }

		/// <summary>
		/// Теги идентификации: заводской номер, код производителя, ID модуля; команда форматирования
		/// FLASH и скорость порта прибора
		/// </summary>
		protected const int TAG_SERIAL = 0x2040, TAG_MFG = 0x2041, TAG_MODULE_ID = 0x2042, TAG_FORMAT = 9000, TAG_BAUDRATE = 0x2050;

		/// <summary>
		/// Тег команды управления вычислениями; выполнив команду, прибор сбрасывает его в 0
		/// </summary>
		const int TAG_CALC_CONTROL = 9002;

		/// <summary>
		/// Тип прибора
		/// </summary>
		protected readonly Meter meter;

		public Connection conn { get; private set; }
		public Sks.Sks6 sks6 { get; private set; }
		public M4Protocol m4proto { get; private set; }

		/// <summary>
		/// Код прибора в штрихкоде
		/// </summary>
		public abstract string BarDevCode { get; }

		/// <summary>
		/// Идентификатор прибора, ожидаемый при подключении
		/// </summary>
		protected abstract byte[] deviceIdentBytes { get; }

		/// <summary>
		/// Теги времени и даты окончания архивного интервала
		/// </summary>
		public virtual int TAG_TO { get { return 0; } }
		public virtual int TAG_DO { get { return 0; } }

		/// <summary>
		/// Формат вывода заводского номера
		/// </summary>
		public virtual string SerialNoDisplayFormat { get { return "000000"; } }

		/// <param name="defaultBaud">Скорость обмена, если на рабочем месте она не задана</param>
		protected M4TestSet(string profileFilename, Meter meter, BaudRate defaultBaud) : base(profileFilename)
		{
			// the workstation parameters are read by the base constructor, before this body runs
			this.meter = meter;
			if (deviceBaudRate == BaudRate.Undefined) deviceBaudRate = defaultBaud;
		}

		public override string ConnectionDisplayString
		{
			get { return String.Format("{0}, {1} бод", devicePort, (int)deviceBaudRate); }
		}

		public override void OnBeforeAnyTest()
		{
			// results of the previous device are not carried over to the next one
			ModuleId = null;
			MfgCode = null;
			SerialNumber = null;
		}

		public override void OnAfterTestSequence()
		{
			Disconnect();
			sks6?.Close();
		}

		/// <summary>
		/// Порт загрузчика ПО (не открыт): 115200 бод, 8N1
		/// </summary>
		public System.IO.Ports.SerialPort GetLoaderPort()
		{
			return new System.IO.Ports.SerialPort(loaderPort, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One) { ReadTimeout = 1000 };
		}

		/// <summary>
		/// Открывает стенд СКС-6 на его порту рабочего места
		/// </summary>
		public void OpenSks()
		{
			if (sks6 == null) sks6 = new Sks.Sks6();
			sks6.Open(sksPort);
		}

		/// <summary>
		/// Открывает порт прибора, если он ещё не открыт
		/// </summary>
		/// <param name="status">получает сообщения о ходе подключения</param>
		public void OpenConnection(Action<string> status)
		{
			openConnection(devicePort, status);
		}

		private void openConnection(string port, Action<string> status)
		{
			if (conn != null && conn.State == ConnectionState.Connected && conn.address == port) return;
			status?.Invoke("открытие порта " + port);
			conn?.Dispose();
			conn = new SerialPortConnection(1000, port, deviceBaudRate, StopBits.One);
			m4proto = new M4Protocol(conn);
			conn.Open();
		}

		public void Disconnect()
		{
			conn?.Dispose();
			conn = null;
		}

		/// <summary>
		/// Сеанс связи с прибором: проверяет тип прибора и считывает его идентификаторы (ModuleId,
		/// MfgCode, SerialNumber). Возвращает ответ прибора на запрос сеанса.
		/// </summary>
		public byte[] Connect(Action<string> status = null)
		{
			return Connect(devicePort, status);
		}

		/// <summary>
		/// Сеанс связи через порт port
		/// </summary>
		protected byte[] Connect(string port, Action<string> status)
		{
			openConnection(port, status);
			status?.Invoke("запрос сеанса связи");
			byte[] ident = m4proto.Handshake(0xFF);
			if (!ident.Take(deviceIdentBytes.Length).SequenceEqual(deviceIdentBytes))
				throw new ETestFailure("тип подключенного прибора не соответствует профилю");

			object[] ids = readTags(0xFF, new int[3], new int[] { TAG_SERIAL, TAG_MFG, TAG_MODULE_ID });
			SerialNumber = M4IdentToString((uint)ids[0]);
			MfgCode = M4IdentToString((uint)ids[1]);
			byte[] module = (byte[])ids[2];
			// an erased or damaged ID (its last byte is the checksum of the others) is a new module
			ModuleId = module.All(b => b == 0xFF) || module[15] != Galsanor4.Checksum8(module, 0, 15) ? "<Новый>" : new Guid(module).ToString();
			Stat1 = "модуль " + ModuleId;
			Stat2 = "зав. № " + SerialNumber;
			Stat3 = "код произв. " + MfgCode;
			return ident;
		}

		public object readTag(byte nt, int channel, int ordinal)
		{
			return readTags(nt, new int[] { channel }, new int[] { ordinal })[0];
		}

		public object[] readTags(byte nt, int[] channels, int[] ordinals)
		{
			return m4proto.ReadTags(nt, channels, ordinals);
		}

		public void writeTag(byte nt, int channel, int ordinal, object value)
		{
			writeTags(nt, new TagWriteData[] { new TagWriteData() { channel = (byte)channel, ordinal = ordinal, value = value } });
		}

		/// <summary>
		/// Записывает теги; возвращает ошибку каждого (null - записан). Без DontThrowOnWriteError
		/// первая ошибка бросается.
		/// </summary>
		public Exception[] writeTags(byte nt, TagWriteData[] tags, WriteOptions options = WriteOptions.None)
		{
			Exception[] res = m4proto.WriteTags(nt, tags);
			Exception first = res.FirstOrDefault(x => x != null);
			if (first != null && options != WriteOptions.DontThrowOnWriteError)
				throw new ETestFailure(String.Format("ошибка записи параметра {0}: {1}", tags[Array.IndexOf(res, first)].ordinal, first.Message));
			return res;
		}

		public M4ArchiveRecord readArchiveRecord(byte nt, int channel, M4ArchiveId id, DateTime time)
		{
			return m4proto.ReadArchiveRecord(nt, channel, id, time);
		}

		/// <summary>
		/// Меняет скорость порта прибора, затем порта компьютера
		/// </summary>
		public void SetBaudrate(byte nt, BaudRate rate)
		{
			writeTag(nt, 0, TAG_BAUDRATE, (uint)rate);
			((SerialConnection)conn).BaudRate = rate;
		}

		/// <summary>
		/// Команда управления вычислениями в канале channel; wait - дождаться её выполнения
		/// </summary>
		public void ControlCalculations(byte nt, int channel, CalcControlCode code, bool wait)
		{
			writeTag(nt, channel, TAG_CALC_CONTROL, (uint)code);
			for (DateTime end = DateTime.Now.AddSeconds(5); wait && (uint)readTag(nt, channel, TAG_CALC_CONTROL) != 0; Test.Sleep(100))
				if (DateTime.Now > end) throw new ETestFailure("прибор не выполнил команду управления вычислениями");
		}

		/// <summary>
		/// Запуск форматирования FLASH; ход - в теге 9000, результат - в 9001
		/// </summary>
		public void SendFormatFlashCmd()
		{
			writeTag(0xFF, 0, TAG_FORMAT, 0u);
		}

		/// <summary>
		/// Идентификатор M4 (заводской номер, код производителя): десятичные цифры в двоично-десятичном коде
		/// </summary>
		public static UInt32 IntToM4Ident(int value)
		{
			return Convert.ToUInt32(value.ToString(), 16);
		}

		/// <summary>
		/// Десятичная запись идентификатора M4; не присвоенный (стёртый) - пустая строка
		/// </summary>
		protected static string M4IdentToString(uint ident)
		{
			return ident == 0 || ident == 0xFFFFFFFF ? "" : Convert.ToInt32(ident.ToString("X")).ToString();
		}

		/// <summary>
		/// Проверка штрихкода: 15 цифр открытой части (код прибора - 3, DN - 3, код производителя -
		/// 3, заводской номер - 6) и 4 шестнадцатеричные цифры проверочного кода (HMAC открытой
		/// части на ключе производителя). Возвращает текст ошибки или null; штрихкод другого типа
		/// прибора - ошибка формата; genuine - null, если подлинность проверить нельзя (нет ключа,
		/// другой тип прибора).
		/// </summary>
		public string CheckBarcode(string code, out string devCode, out int dn, out string mfg, out int serial, out bool formatOk, out bool? genuine)
		{
			devCode = mfg = null;
			dn = serial = 0;
			genuine = null;
			formatOk = code != null && Regex.IsMatch(code, "^[0-9]{15}[0-9A-F]{4}$");
			if (!formatOk) return "штрихкод должен состоять из 15 цифр и 4 шестнадцатеричных цифр проверочного кода";
			devCode = code.Substring(0, 3);
			dn = Convert.ToInt32(code.Substring(3, 3));
			mfg = code.Substring(6, 3);
			serial = Convert.ToInt32(code.Substring(9, 6));
			formatOk = devCode == BarDevCode;
			if (!formatOk) return "штрихкод другого типа прибора: " + devCode;
			try
			{
				byte[] key = GetSNKey(snKeysFile?.RelativePath, Convert.ToInt32(mfg));
				genuine = ComputeShortHash(code.Substring(0, 15), key).ToString("X4") == code.Substring(15);
			}
			catch (Exception ex)
			{
				return ex.Message;
			}
			return genuine == true ? null : "проверочный код не совпадает";
		}
	}
}
