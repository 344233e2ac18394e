namespace Technolog.Solnelix
{
	/// <summary>
	/// Состояния входов стенда, на которые заведены цифровые выходы 2 и 3 (DOut23): строка на
	/// каждое заданное состояние; "!" - вход не принял его.
	/// </summary>
	public class DOut23Frame : ResultsTableFrame
	{
		public DOut23Frame()
			: base(new[] { "Задано", "Выход 2", "", "Выход 3", "" }, new[] { 90, 80, 20, 80, 20 }, 2)
		{
		}

		public override void ResetVisuals()
		{
			base.ResetVisuals();
			SetCell(0, 0, "лог. 1");
			SetCell(0, 1, "лог. 0");
		}
	}
}
