/*
 * A read-only log box that other threads may append to or clear. Off the UI thread, both calls are
 * queued with BeginInvoke and return at once, so they keep their order but may not be on screen
 * yet when they return.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Журнал юстировки DMCal на экране; строки добавляются и из потока теста
	/// </summary>
	public class DMCalLogFrame : TechUserControl
	{
		private TextBox text = new TextBox() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Font = new Font(FontFamily.GenericMonospace, 9) };

		public DMCalLogFrame()
		{
			Height = 120;
			Controls.Add(text);
		}

		public void appendText(string s)
		{
			if (InvokeRequired) BeginInvoke(new Action<string>(appendText), s);
			else text.AppendText(s);
		}

		public override void ResetVisuals()
		{
			if (InvokeRequired) BeginInvoke(new Action(ResetVisuals));
			else text.Clear();
		}
	}
}
