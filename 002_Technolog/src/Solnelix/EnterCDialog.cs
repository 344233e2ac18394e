/*
 * A modal dialog that reads a positive impulse price. On OK it sets C and closes; on Cancel, C
 * stays 0.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Запрос цены импульса C при переходе расхода через Qгр; предлагается proposedC
	/// </summary>
	public class EnterCDialog : Form
	{
		private TextBox tbC = new TextBox() { Left = 10, Top = 30, Width = 120 };

		public EnterCDialog(double proposedC)
		{
			Text = "Цена импульса";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MinimizeBox = MaximizeBox = false;
			ClientSize = new System.Drawing.Size(300, 100);
			// The invariant culture writes a point, which the OK handler accepts.
			tbC.Text = proposedC.ToString(CultureInfo.InvariantCulture);
			var ok = new Button() { Text = "OK", Left = 130, Top = 65 };
			var cancel = new Button() { Text = "Отмена", Left = 210, Top = 65, DialogResult = DialogResult.Cancel };
			ok.Click += (s, e) =>
			{
				double c;
				// A comma is turned into a point so both decimal separators parse under the
				// invariant culture, e.g. "0,25" gives 0.25. Zero, negative or unparsable input
				// shows a warning and keeps the dialog open.
				if (!double.TryParse(tbC.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out c) || c <= 0)
				{
					MessageBox.Show(this, "цена импульса должна быть положительным числом", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				C = c;
				DialogResult = DialogResult.OK;
			};
			Controls.AddRange(new Control[] { new Label() { Left = 10, Top = 8, Width = 280, Text = "Цена импульса C, л/имп.:" }, tbC, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// Введённая цена импульса, л/имп.
		/// </summary>
		public double C { get; private set; }
	}
}
