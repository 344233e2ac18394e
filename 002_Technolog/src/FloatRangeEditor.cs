/*
 * Drop-down editor for a FloatRange with separate min and max boxes. Every read of Value rebuilds
 * the range from the current text of both boxes.
 */
using System;
using System.Globalization;
using System.Windows.Forms;

namespace Technolog
{
	/// <summary>
	/// Выпадающий редактор диапазона FloatRange: две границы. Value читается после закрытия;
	/// пустые поля дают null, неверные - исходное значение.
	/// </summary>
	public class FloatRangeEditor : UserControl
	{
		private TextBox tbMin = new TextBox() { Left = 4, Top = 4, Width = 80 };
		private TextBox tbMax = new TextBox() { Left = 110, Top = 4, Width = 80 };
		private FloatRange initial;

		public FloatRangeEditor(FloatRange value)
		{
			initial = value;
			Width = 196;
			Height = 30;
			Controls.Add(tbMin);
			Controls.Add(new Label() { Left = 88, Top = 7, Width = 20, Text = ".." });
			Controls.Add(tbMax);
			// A null value leaves both boxes empty.
			tbMin.Text = value?.Min;
			tbMax.Text = value?.Max;
		}

		public FloatRange Value
		{
			get
			{
				// Only both boxes blank gives null; a single blank box still goes to FromString.
				if (tbMin.Text.Trim() == "" && tbMax.Text.Trim() == "") return null;
				try
				{
					// Min "0" and max "10" become "0 .. 10". A failed parse shows the warning
					// again on every read of Value.
					return FloatRange.FromString(tbMin.Text.Trim() + " .. " + tbMax.Text.Trim());
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return initial;
				}
			}
		}
	}
}
