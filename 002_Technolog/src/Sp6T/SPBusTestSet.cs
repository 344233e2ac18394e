using System;
using Galsanor.Comms.Connections;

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
		#endregion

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

		/// <summary>
		/// Установка связи с прибором
		/// </summary>
		internal virtual void Connect()
		{
			throw new NotImplementedException("обмен по SPBus не реализован");
		}

		public override string ConnectionDisplayString
		{
			get { return String.Format("{0}, {1} бод", devicePort, (int)deviceBaudRate); }
		}

		public override void OnBeforeAnyTest()
		{
		}

		public override void OnAfterTestSequence()
		{
		}
	}
}
