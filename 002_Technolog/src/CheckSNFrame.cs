/*
 * Frame for barcode checks. A code typed or scanned into the top box is passed, trimmed, to the
 * owner's OnBarCode when Enter is pressed. The owner reports the verdict back through OnChecked,
 * which fills and colours the result box. The two public constructors take an M4T or a Solnelix
 * CheckSN owner and forward its handlers to the private one. Input starts disabled until the test
 * calls SetEnabled(true).
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Technolog
{
	/// <summary>
	/// Проверка штрихкодов: код вводится сканером (как с клавиатуры, с Enter в конце) или вручную,
	/// результат проверки показывается цветом - подлинный, поддельный или неизвестно.
	/// </summary>
	public class CheckSNFrame : TechUserControl
	{
		public enum ButtonKind { Exit }

		private TextBox tbCode = new TextBox() { Dock = DockStyle.Top, Font = new Font(FontFamily.GenericMonospace, 11) };
		private TextBox tbResult = new TextBox() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, Font = new Font(FontFamily.GenericMonospace, 9) };
		private Button btnExit = new Button() { Dock = DockStyle.Bottom, Text = "Выход" };
		private Action<string> onBarCode;

		public CheckSNFrame(M4T.CheckSN owner) : this(owner.OnBarCode, owner.onButtonClick) { }
		public CheckSNFrame(Solnelix.CheckSN owner) : this(owner.OnBarCode, owner.onButtonClick) { }

		private CheckSNFrame(Action<string> onBarCode, Action<ButtonKind> onButton)
		{
			this.onBarCode = onBarCode;
			Height = 200;
			// The Fill box is added first so it is docked last and takes the space left between
			// the top code box and the bottom button.
			Controls.Add(tbResult);
			Controls.Add(tbCode);
			Controls.Add(btnExit);
			tbCode.KeyDown += tbCode_KeyDown;
			btnExit.Click += (s, e) => onButton(ButtonKind.Exit);
			SetEnabled(false);
		}

		private void tbCode_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode != Keys.Enter) return;
			// Enter is consumed here rather than reaching the box. An empty or all-space code is
			// still passed on as "".
			e.SuppressKeyPress = true;
			onBarCode(tbCode.Text.Trim());
			tbCode.Clear();
		}

		/// <summary>
		/// Приём кодов разрешён только во время теста (вызывается из потока теста)
		/// </summary>
		public void SetEnabled(bool enabled)
		{
			if (InvokeRequired)
			{
				// Invoke blocks the test thread until the controls have been updated.
				Invoke(new Action<bool>(SetEnabled), enabled);
				return;
			}
			tbCode.Enabled = btnExit.Enabled = enabled;
			// Focus goes to the code box so a scanner's keystrokes land there.
			if (enabled) tbCode.Focus();
		}

		public void OnChecked(bool? genuine, string text)
		{
			tbResult.Text = text;
			// null shows yellow for unknown, true green for genuine, false pink for fake.
			tbResult.BackColor = genuine == null ? Color.LightYellow : genuine.Value ? Color.LightGreen : Color.LightPink;
		}

		public override void ResetVisuals()
		{
			tbCode.Clear();
			tbResult.Clear();
			tbResult.BackColor = SystemColors.Control;
		}
	}
}
