namespace Sks
{
	/// <summary>
	/// Перечисление - тип фильтра частоты в СКС.
	/// </summary>
	public enum FNMode: byte
	{
		/// <summary>
		/// Меры частоты F
		/// </summary>
		F = 0,
		/// <summary>
		/// Меры количества импульсов N
		/// </summary>
		N = 1
	}
}
