using System;
using System.ComponentModel;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Пользовательские коды данных в БД преобразователя 'ЛГК-410'.
	/// </summary>
	public enum UserTag : ushort
	{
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
		/// Предупреждений нет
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

	/// <summary>
	/// Системные параметры преобразователя 'ЛГК-410': номер параметра в канале 0. Там же, по
	/// номеру: Gн - 9, Gно - 10, УТ - 12, ПЗК (зауженный канал) - 15.
	/// </summary>
	public enum SysTag : ushort
	{
		/// <summary>
		/// Цена импульса, л/имп
		/// </summary>
		C = 0,
		/// <summary>
		/// Верхний предел расхода Gв, м³/ч
		/// </summary>
		GV = 1,
		/// <summary>
		/// Расход, м³/ч
		/// </summary>
		Q = 2,
		K = 3,
		Z = 4,
		[Description("коэффициента kZ")]
		KZ = 5,
		[Description("коэффициента kV")]
		KV = 6,
		[Description("коэффициента kN")]
		KN = 7,
		[Description("коэффициента gK")]
		GK = 8,
		/// <summary>
		/// Условный проход, мм
		/// </summary>
		DN = 11,
		CAL_MODE = 13,
		ZS2_Code = 14,
		/// <summary>
		/// Версия: см. NORTATRA410TestSet.splitVerTag
		/// </summary>
		SYSVER = 0x2020,
		FW_CSUM = 0x2021,
		/// <summary>
		/// Ключи S1 (защита), S2 (поверка) и перемычка X7 (загрузка): 1 - замкнут
		/// </summary>
		PROT_SW = 0x2023,
		VRFY_SW = 0x2024,
		LOAD_SW = 0x2025
	}

	/// <summary>
	/// Тип проточной части (параметр ПЗК: 1 - зауженная). Thin и Thick - другие имена Std и Narrow.
	/// </summary>
	public enum Orifice
	{
		Undefined,
		Std,
		Narrow,
		Thin = Std,
		Thick = Narrow
	}

	/// <summary>
	/// Верхний предел расхода: полный Qmax DN или его половина
	/// </summary>
	public enum QScale
	{
		Undefined,
		NotMeasured,
		Half,
		Full
	}
}
