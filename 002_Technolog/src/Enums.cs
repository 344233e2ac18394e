using System.ComponentModel;

namespace Technolog
{
	/// <summary>
	/// Тип результата выполнения теста.
	/// </summary>
	public enum TestState
	{
		[Description("Ожидание")]
		Idle,
		[Description("Выполняется")]
		Executing,
		[Description("OK")]
		Succeeded,
		[Description("Ошибка")]
		Failed,
		[Description("Отменено")]
		Cancelled
	}

	/// <summary>
	/// Тип зоны хранения параметра.
	/// </summary>
	public enum ParameterStorageType
	{
		/// <summary>Локальные настройки рабочего места (profileParams.xml).</summary>
		Local = 0,
		/// <summary>Пользовательский профиль приложения.</summary>
		Profile = 1
	}

	/// <summary>
	/// Под тип значения строки.
	/// </summary>
	public enum EditorKind
	{
		/// <summary>
		/// Значение по умолчанию.
		/// </summary>
		Default = 0,
		/// <summary>
		/// Информация СКС-6 - интеграл.
		/// </summary>
		SKS6_I = 1,
		/// <summary>
		/// Информация СКС-6 - расход.
		/// </summary>
		SKS6_R = 2,
		/// <summary>
		/// Информация СКС-6 - выход по частоте.
		/// </summary>
		SKS6_F = 3,
		/// <summary>
		/// Выбор файла.
		/// </summary>
		FileSelector = 4,
		/// <summary>
		/// Скорость COM-порта.
		/// </summary>
		BaudRate = 5,
		/// <summary>
		/// COM-порт.
		/// </summary>
		SerialPort = 6,
		/// <summary>
		/// IP-адрес.
		/// </summary>
		IPAddress = 7,
		/// <summary>
		/// Многострочный текст.
		/// </summary>
		MultilineString = 8
	}
}
