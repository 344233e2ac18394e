namespace Technolog.SP6T
{
	/// <summary>
	/// Таблица результатов измерений приборов SPBus: тэг, величина, диапазон, значение и отметка
	/// "!" выхода за диапазон.
	/// </summary>
	public class Spt6ResultsFrame : ResultsTableFrame
	{
		public Spt6ResultsFrame(int rows)
			: base(new[] { "Тэг", "Величина", "Диапазон", "Значение", "!" }, new[] { 60, 70, 90, 75, 20 }, rows)
		{
		}
	}
}
