using System;
using System.Threading;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols.SPBus;

namespace Technolog.SP6T
{
	/// <summary>
	/// Набор тестов приборов с протоколом SPBus (СПТ963, СПГ761.3).
	/// </summary>
	public abstract class SPBusTestSet : TestSet
	{
		#region Параметры рабочего места
		[Parameter(StorageType = ParameterStorageType.Local, Name = "Порт прибора", Editor = EditorKind.SerialPort, Description = "Порт к которому подключен прибор")]
		public string devicePort;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Скорость обмена", Editor = EditorKind.BaudRate, Description = "Скорость обмена с прибором")]
		public BaudRate deviceBaudRate = BaudRate.b2400;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Порт стенда СКС6", Editor = EditorKind.SerialPort, Description = "Порт к которому подключен стенд СКС-6")]
		public string sksPort;
		#endregion

		/// <summary>
		/// Параметры прибора: режим БД (номер Spt6DbMode) и скорость его порта
		/// </summary>
		const string TAG_DBMODE = "030", TAG_BAUDRATE = "003";

		protected SPBusTestSet(string ProfileFilename) : base(ProfileFilename) { }

		/// <summary>
		/// Режимы БД, которые поддерживает прибор
		/// </summary>
		public abstract Spt6DbMode[] supportedDbModes { get; }
		public abstract Spt6DbMode genericTestsDbMode { get; }
		public abstract Spt6DbMode measurementsDbMode { get; }
		public abstract void GetClockTestMessages(out string msgAtTestStart, out string msgAtTestEnd);
		public abstract string CalibrationJumperName { get; }

		/// <summary>
		/// Идентификатор подключенного прибора
		/// </summary>
		public string DevIdent { get; protected set; }

		public Sks.Sks6 sks6 { get; private set; }

		private Connection conn;
		private SPBusProtocol proto;
		/// <summary>
		/// Режим БД прибора до первого переключения за проверку (null - не переключался) и была ли
		/// записана дата или время прибора: OnAfterTestSequence их возвращает
		/// </summary>
		private Spt6DbMode? initialDbMode;
		private bool clockChanged;

		/// <summary>
		/// Установка связи с прибором: открывает порт, если он ещё не открыт, и считывает
		/// идентификатор прибора
		/// </summary>
		internal virtual void Connect()
		{
			if (conn == null || conn.State != ConnectionState.Connected)
			{
				conn?.Dispose();
				conn = new SerialPortConnection(1000, devicePort, deviceBaudRate, StopBits.One);
				proto = new SPBusProtocol(conn);
				conn.Open();
			}
			DevIdent = proto.ReadIdent();
			Stat1 = "прибор " + DevIdent;
		}

		/// <summary>
		/// Открывает стенд СКС-6 на его порту рабочего места
		/// </summary>
		public void OpenSks()
		{
			if (sks6 == null) sks6 = new Sks.Sks6();
			sks6.Open(sksPort);
		}

		public string ReadTag(string tag)
		{
			return ReadTags(new[] { tag })[0];
		}

		/// <summary>
		/// Значения параметров по именам ("160т01", "026н00"), в том же порядке; нет параметра - "ERROR"
		/// </summary>
		public string[] ReadTags(string[] tags)
		{
			return proto.ReadParams(tags);
		}

		public void WriteTag(string tag, string value)
		{
			proto.WriteParam(tag, value);
			if (tag == SPBusProtocol.TAG_DATE || tag == SPBusProtocol.TAG_TIME) clockChanged = true;
		}

		public DateTime GetDeviceTime()
		{
			return proto.GetDeviceTime();
		}

		public ArchiveDescriptorElement[] ReadRecordsHeader(int archive)
		{
			return proto.ReadArchiveHeader(archive);
		}

		/// <summary>
		/// Первая запись архива не раньше from; actualTime - её время. Поля - по заголовку архива.
		/// </summary>
		public string[] ReadRecord(int archive, DateTime from, out DateTime actualTime)
		{
			return proto.ReadArchiveRecord(archive, from, out actualTime);
		}

		public void SplitTagName(string tag, out int channel, out int ordinal, out int index)
		{
			SPBusProtocol.SplitTagName(tag, out channel, out ordinal, out index);
		}

		/// <summary>
		/// Переключает БД прибора в режим mode; прибор перезапускается в ней, и, если не задано
		/// DontWaitConfirmation, ждём, пока он не сообщит новый режим. Если не задано
		/// DontChangeBaudrate, скорость порта прибора в этой БД становится скоростью рабочего места.
		/// </summary>
		internal void SwitchDbMode(Spt6DbMode mode, DBModeSwitchOptions options)
		{
			if (Array.IndexOf(supportedDbModes, mode) < 0) throw new ArgumentException("прибор не поддерживает режим БД " + mode);
			string code = ((int)mode).ToString();
			string current = ReadTag(TAG_DBMODE);
			if (initialDbMode == null) initialDbMode = (Spt6DbMode)int.Parse(current);
			if (current == code) return;
			WriteTag(TAG_DBMODE, code);
			for (int i = 0; (options & DBModeSwitchOptions.DontWaitConfirmation) == 0; i++)
			{
				try
				{
					if (ReadTag(TAG_DBMODE) == code) break;
				}
				catch (ECommException) { } // прибор ещё перезапускается
				if (i == 10) throw new ETestFailure("прибор не подтвердил переключение режима БД");
				Thread.Sleep(500);
			}
			if ((options & DBModeSwitchOptions.DontChangeBaudrate) == 0)
				WriteTag(TAG_BAUDRATE, ((int)deviceBaudRate).ToString());
		}

		public override string ConnectionDisplayString
		{
			get { return String.Format("{0}, {1} бод", devicePort, (int)deviceBaudRate); }
		}

		public override void OnBeforeAnyTest()
		{
			DevIdent = null;
			initialDbMode = null;
			clockChanged = false;
		}

		/// <summary>
		/// Возвращает прибору режим БД, бывший до проверки, и текущее время, если тесты их меняли;
		/// закрывает порт прибора и стенд
		/// </summary>
		public override void OnAfterTestSequence()
		{
			try
			{
				if (conn != null && conn.State == ConnectionState.Connected)
				{
					if (initialDbMode != null) SwitchDbMode(initialDbMode.Value, DBModeSwitchOptions.DontChangeBaudrate);
					if (clockChanged) proto.SetDeviceTime(DateTime.Now);
				}
			}
			finally
			{
				conn?.Dispose();
				conn = null;
				sks6?.Close();
			}
		}
	}
}
