/*
 * Read-only, vertically scrolling text panel for a device's diagnostics. SetText may be called
 * from any thread and re-calls itself on the UI thread through a blocking Invoke. ResetVisuals
 * clears the text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Technolog.M4T
{
	/// <summary>
	/// Текст диагностической информации прибора
	/// </summary>
	public class DiagnosticsFrame : TechUserControl
	{
		private TextBox memo = new TextBox() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9) };

		public DiagnosticsFrame()
		{
			Height = 120;
			Controls.Add(memo);
		}

		public void SetText(string text)
		{
			if (InvokeRequired) Invoke(new Action<string>(SetText), text);
			else memo.Text = text;
		}

		public override void ResetVisuals()
		{
			memo.Clear();
		}
	}
}
