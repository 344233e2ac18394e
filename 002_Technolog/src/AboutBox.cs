using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Technolog
{
	/// <summary>
	/// Окно "О программе"
	/// </summary>
	public class AboutBox : Form
	{
		/// <param name="standalone">окно запущено само по себе (/about), а не из главного окна</param>
		public AboutBox(bool standalone)
		{
			Assembly asm = Assembly.GetExecutingAssembly();
			Text = "О программе " + Application.ProductName;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			ShowInTaskbar = standalone;
			StartPosition = standalone ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
			ClientSize = new Size(440, 250);

			PictureBox side = new PictureBox() { Image = Properties.Resources.about_side, Dock = DockStyle.Left, Width = 120, SizeMode = PictureBoxSizeMode.StretchImage };
			Label info = new Label()
			{
				Left = 135, Top = 15, Width = 290, Height = 180,
				Text = String.Format("{0}\r\nВерсия {1}\r\n{2}\r\n{3}\r\n\r\n{4}",
					Application.ProductName, asm.GetName().Version, 
					asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright,
					Application.CompanyName,
					asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description)
			};
			Button ok = new Button() { Text = "OK", Left = 345, Top = 210, DialogResult = DialogResult.OK };
			ok.Click += (s, e) => Close();
			Controls.AddRange(new Control[] { side, info, ok });
			// OK is both accept and cancel button, so Enter and Esc both close with
			// DialogResult.OK.
			AcceptButton = CancelButton = ok;
		}
	}
}
