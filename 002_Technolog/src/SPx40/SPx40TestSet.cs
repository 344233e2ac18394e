using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;

namespace Technolog.SPx40
{
	/// <summary>
	/// Набор тестов приборов семейства SPx40 (СПТ940, СПГ740): кроме порта RS232 прибор подключается
	/// через USB (виртуальный последовательный порт).
	/// </summary>
	public abstract class SPx40TestSet : M4TestSet
	{
		[Parameter(StorageType = ParameterStorageType.Local, Name = "Порт USB прибора", Editor = EditorKind.SerialPort, Description = "Виртуальный порт USB прибора")]
		public string usbPort;

		/// <summary>
		/// Тег строки версии прибора ("изготовитель прибор тип vX.Y.Z") и команда перезапуска
		/// </summary>
		const int TAG_VERSION = 0x2060, TAG_RESTART = 0x2061;

		/// <summary>
		/// Строка версии прибора, считанная при подключении через USB
		/// </summary>
		public string DeviceVersion { get; private set; }

		protected SPx40TestSet(string profileFilename, Meter meter, BaudRate defaultBaud) : base(profileFilename, meter, defaultBaud)
		{
		}

		/// <summary>
		/// Сеанс связи через порт USB
		/// </summary>
		public byte[] ConnectUSB()
		{
			byte[] ident = Connect(usbPort, null);
			DeviceVersion = (string)readTag(0xFF, 0, TAG_VERSION);
			return ident;
		}

		/// <summary>
		/// Перезапуск прибора (после программирования); связь с ним закрывается
		/// </summary>
		public void RestartDevice(byte nt)
		{
			writeTag(nt, 0, TAG_RESTART, 1u);
			Disconnect();
		}
	}
}
