/*
 * Hands each code entered in tbCode to its CheckCoeffs owner. The internal grid and textBoxResult
 * are left for the owner to fill, and SetText moves a text write onto the UI thread. The code box
 * and the Exit button start disabled and then follow SetEnabled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Проверка этикетки коэффициентов: QR-код вводится сканером (как с клавиатуры, с Enter в конце),
	/// таблица - коэффициенты этикетки и прибора, ниже - разбор кода.
	/// </summary>
	public class CheckCoeffsFrame : TechUserControl
	{
		public enum ButtonKind { Exit }

		private TextBox tbCode = new TextBox() { Dock = DockStyle.Top, Font = new Font(FontFamily.GenericMonospace, 9) };
		internal DataGridView grid = new DataGridView()
		{
			Dock = DockStyle.Top, Height = 120, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false,
			AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
		};
		internal TextBox textBoxResult = new TextBox() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Font = new Font(FontFamily.GenericMonospace, 9) };
		private Button btnExit = new Button() { Dock = DockStyle.Bottom, Text = "Выход" };
		private CheckCoeffs owner;

		public CheckCoeffsFrame(CheckCoeffs owner)
		{
			this.owner = owner;
			Height = 360;
			grid.Columns.Add("name", "");
			grid.Columns.Add("label", "Этикетка");
			grid.Columns.Add("device", "Прибор");
			foreach (string row in new[] { "kZ", "kV", "kN", "код ZS2" })
				grid.Rows.Add(row, "", "");
			// Docked controls are laid out last-added first. The Exit button therefore takes the
			// bottom, the code box takes the top, the grid goes under it and the result box fills
			// the rest.
			Controls.Add(textBoxResult);
			Controls.Add(grid);
			Controls.Add(tbCode);
			Controls.Add(btnExit);
			tbCode.KeyDown += tbCode_KeyDown;
			btnExit.Click += (s, e) => owner.onButtonClick(ButtonKind.Exit);
			SetEnabled(false);
		}

		private void tbCode_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode != Keys.Enter) return;
			e.SuppressKeyPress = true;
			// Only surrounding whitespace is removed, so an empty line is passed on as well.
			owner.OnBarCode(tbCode.Text.Trim());
			tbCode.Clear();
		}

		/// <summary>
		/// Приём кодов разрешён только во время теста (вызывается из потока теста)
		/// </summary>
		public void SetEnabled(bool enabled)
		{
			if (InvokeRequired)
			{
				Invoke(new Action<bool>(SetEnabled), enabled);
				return;
			}
			tbCode.Enabled = btnExit.Enabled = enabled;
			// Focus moves to the code box so the scanner's keystrokes land there.
			if (enabled) tbCode.Focus();
		}

		public void SetText(TextBox tb, string text)
		{
			if (InvokeRequired)
			{
				Invoke(new Action<TextBox, string>(SetText), tb, text);
				return;
			}
			tb.Text = text;
		}

		public override void ResetVisuals()
		{
			// Keeps the row names in the first column. Runs on the calling thread, unlike
			// SetEnabled and SetText.
			tbCode.Clear();
			textBoxResult.Clear();
			for (int r = 0; r < grid.Rows.Count; r++)
				grid[1, r].Value = grid[2, r].Value = "";
		}
	}
}
