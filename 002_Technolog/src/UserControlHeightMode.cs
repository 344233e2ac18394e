namespace Technolog
{
	/// <summary>
	/// Режим управления высотой пользовательского объекта.
	/// </summary>
	public enum UserControlHeightMode
	{
		/// <summary>
		/// Фиксированная пользовательская высота.
		/// </summary>
		Fixed,
		/// <summary>
		/// По видимой области.
		/// </summary>
		MatchVisible
	}
}
