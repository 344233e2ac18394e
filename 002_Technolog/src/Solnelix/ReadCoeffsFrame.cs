using System;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Коэффициенты расходомеров (ReadCoeffs): Z, kZ, kV, kN, gK и режим юстировки правятся в
	/// таблице; не число в столбце чисел и значение, которое прибор не принял, не остаются в ней.
	/// </summary>
	public class ReadCoeffsFrame : DevicesGridFrame
	{
		public readonly Button exitButton;
		private Action onRead;

		public ReadCoeffsFrame(Action onRead, Action onExit)
		{
			this.onRead = onRead;
			AddColumn("NT", "NT");
			AddColumn("SN", "Зав. №");
			AddColumn("Qmax", "Gв, м³/ч");
			AddColumn("Q", "Q, м³/ч", true, "G6");
			foreach (string c in new[] { "Z", "kZ", "kV", "kN", "gK" })
				AddColumn(c, c, false);
			AddColumn("ZS2", "ZS2");
			AddColumn("CalMode", "Режим", false);
			Button read = AddButton("Считать", onRead);
			exitButton = AddButton("Выход", onExit);
			// чтение - только пока тест открыл таблицу
			grid.EnabledChanged += (s, e) => read.Enabled = grid.Enabled;
			grid.Enabled = false;
			grid.DataError += grid_DataError;
		}

		private void grid_DataError(object sender, DataGridViewDataErrorEventArgs e)
		{
			bool notNumber = e.Exception.GetBaseException() is FormatException;
			MessageBox.Show(this, notNumber ? "значение должно быть числом" : e.Exception.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			grid.CancelEdit();
			// значение не записано: таблица показывает то, что в приборах
			if (!notNumber) onRead();
		}
	}
}
