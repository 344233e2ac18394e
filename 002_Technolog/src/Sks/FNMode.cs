namespace Sks
{
	/// <summary>
	/// Перечисление - тип фильтра частоты в СКС.
	/// </summary>
	public enum FNMode: byte
	{
		/// <summary>
		/// The underlying type is byte, so each mode fits in one byte; only 0 and 1 are defined.
		/// </summary>
		F = 0,
		N = 1
	}
}
