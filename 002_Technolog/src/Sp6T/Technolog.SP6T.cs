using System;
using System.ComponentModel;

namespace Technolog.SP6T
{
	/// <summary>
	/// Режим работы БД прибора.
	/// </summary>
	public enum Spt6DbMode
	{
		[Description("Штатная БД")]
		General,
		[Description("Поверка")]
		Verify,
		[Description("Настройка")]
		Tune
	}

	/// <summary>
	/// Параметры переключения режима БД прибора.
	/// </summary>
	[Flags]
	internal enum DBModeSwitchOptions
	{
		None = 0,
		DontChangeBaudrate = 1,
		DontWaitConfirmation = 2
	}
}
