using System;
using System.ComponentModel;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Пользовательские коды данных в БД преобразователя 'ЛГК-410'.
	/// </summary>
	public enum UserTag : ushort
	{
		/// <summary>
		/// Codes are explicit ushort values; members may be renamed, but changing a number changes
		/// which data code is meant.
		/// </summary>
		ID = 0,
		NT = 1,
		KI = 2,
		KD1 = 3,
		KD2 = 4,
		XD2 = 5,
		KD3 = 6,
		XD3 = 7,
		AKD2 = 8,
		AKD3 = 9,
		UV = 10,
		UN = 11
	}

	/// <summary>
	/// Перечисление - бинарные флаги предупреждений по юстировке.
	/// </summary>
	[Flags]
	public enum CalWarnings
	{
		/// <summary>
		/// Each warning is a single bit so several can be combined, e.g. ShortStableTime | QpEmpty
		/// = 0x11; a new warning needs the next free bit, 0x20.
		/// </summary>
		None = 0x0,
		[Description("Не прошло достаточно времени с момента стабилизации расхода")]
		ShortStableTime = 0x01,
		[Description("Текущее значение эталонного расхода Qэ вне диапазона юстировки")]
		QeOutOfRange = 0x02,
		[Description("Текущее значение расхода Q преобразователя существенно отличается от Qп")]
		QavgSignificantlyDiffersFromQp = 0x04,
		[Description("Текущее значение расхода Q преобразователя существенно отличается от Qcр")]
		QSignificantlyDiffersFromQavg = 0x08,
		[Description("Не введено значение Qp")]
		QpEmpty = 0x10
	}
}
