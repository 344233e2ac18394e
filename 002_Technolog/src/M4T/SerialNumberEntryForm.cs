/*
 * Dialog that asks for a device serial number and shows the manufacturer code beside it,
 * read-only. The box is prefilled only when the given text parses as an integer. OK closes the
 * dialog only for a positive integer, and the caller reads SerialNumber after ShowDialog returns
 * OK.
 */
using System;
using System.Windows.Forms;

namespace Technolog.M4T
{
	/// <summary>
	/// Ввод заводского номера прибора; код производителя показывается без права изменения.
	/// </summary>
	public class SerialNumberEntryForm : Form
	{
		public enum Options { None }

		private TextBox tbSerial = new TextBox() { Left = 150, Top = 42, Width = 120 };

		/// <summary>
		/// Введённый заводской номер
		/// </summary>
		public string SerialNumber { get { return tbSerial.Text.Trim(); } }

		public SerialNumberEntryForm(Options options, int mfgCode, string initialSerialText)
		{
			Text = "Заводской номер";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new System.Drawing.Size(290, 115);
			int serial;
			// a text such as "<не присвоен>" is not offered as the number
			tbSerial.Text = int.TryParse(initialSerialText, out serial) ? initialSerialText : "";
			// OK has no DialogResult so that ok_Click can keep the dialog open; Cancel has one and
			// closes at once.
			Button ok = new Button() { Text = "OK", Left = 110, Top = 80 };
			Button cancel = new Button() { Text = "Отмена", Left = 195, Top = 80, DialogResult = DialogResult.Cancel };
			ok.Click += ok_Click;
			Controls.AddRange(new Control[] {
				new Label() { Text = "Код производителя:", Left = 10, Top = 15, Width = 135 },
				new Label() { Text = mfgCode.ToString(), Left = 150, Top = 15, Width = 120 },
				new Label() { Text = "Заводской номер:", Left = 10, Top = 45, Width = 135 },
				tbSerial, ok, cancel });
			// Enter runs the same check as clicking OK, and Esc cancels.
			AcceptButton = ok;
			CancelButton = cancel;
		}

		private void ok_Click(object sender, EventArgs e)
		{
			int serial;
			// "0042" passes as 42, though SerialNumber still returns "0042". "0", "-5", "12a" or a
			// value beyond int range show the warning and leave the dialog open.
			if (!int.TryParse(SerialNumber, out serial) || serial <= 0)
			{
				MessageBox.Show(this, "заводской номер должен быть положительным целым числом", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			DialogResult = DialogResult.OK;
		}
	}
}
