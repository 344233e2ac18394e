using System;
using Galsanor.Comms.Connections;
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
		#endregion

		/// <summary>
		/// Тип прибора
		/// </summary>
		protected readonly Meter meter;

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
		}
	}
}
