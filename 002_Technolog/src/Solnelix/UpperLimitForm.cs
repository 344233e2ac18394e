/*
 * A dialog whose two drop-downs are rebuilt by fillLists from the narrow-orifice check box. The Gв
 * list comes from NORTATRA410TestSet.fmDefs_Narrow or fmDefs_Std, and the accuracy list from the
 * PrecisionLevel.AllLevels entries of the matching orifice type, with Undefined at its head. The
 * caller reads UpperLimit, Precision and NarrowOrifice after OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Выбор верхнего предела Gв из таблицы расходомеров, типа проточной части и уровня точности (УТ).
	/// </summary>
	public class UpperLimitForm : Form
	{
		private CheckBox cbNarrow = new CheckBox() { Text = "Зауженный канал (ПЗК)", Left = 10, Top = 12, Width = 340 };
		private ComboBox cbQmax = new ComboBox() { Left = 150, Top = 42, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };
		private ComboBox cbPrecision = new ComboBox() { Left = 150, Top = 72, Width = 200, DropDownStyle = ComboBoxStyle.DropDownList };

		/// <summary>
		/// Gв, м³/ч
		/// </summary>
		public int UpperLimit { get { return ((NORTATRA410TestSet.FmDef)cbQmax.SelectedValue).Qmax; } }

		/// <summary>
		/// Уровень точности; Undefined - не задавать
		/// </summary>
		public PrecisionLevel Precision { get { return (PrecisionLevel)cbPrecision.SelectedValue ?? PrecisionLevel.Undefined; } }

		public bool NarrowOrifice { get { return cbNarrow.Checked; } }

		public UpperLimitForm()
		{
			Text = "Верхний предел расхода";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new System.Drawing.Size(370, 145);
			// пункты списков - пары "текст, значение"
			cbQmax.DisplayMember = cbPrecision.DisplayMember = "Key";
			// ValueMember "Value" makes SelectedValue the FmDef or PrecisionLevel itself, which
			// UpperLimit and Precision cast.
			cbQmax.ValueMember = cbPrecision.ValueMember = "Value";
			// Toggling the check box rebuilds both lists, so anything chosen for the other orifice
			// type is dropped and each list returns to its first item.
			cbNarrow.CheckedChanged += (s, e) => fillLists();
			fillLists();
			Button ok = new Button() { Text = "OK", Left = 190, Top = 110, DialogResult = DialogResult.OK };
			Button cancel = new Button() { Text = "Отмена", Left = 275, Top = 110, DialogResult = DialogResult.Cancel };
			Controls.AddRange(new Control[] {
				cbNarrow,
				new Label() { Text = "Gв, м³/ч:", Left = 10, Top = 45, Width = 135 },
				new Label() { Text = "Уровень точности:", Left = 10, Top = 75, Width = 135 },
				cbQmax, cbPrecision, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		/// <summary>
		/// Пределы и уровни точности выбранного типа проточной части
		/// </summary>
		private void fillLists()
		{
			Orifice orifice = NarrowOrifice ? Orifice.Narrow : Orifice.Std;
			cbQmax.DataSource = (NarrowOrifice ? NORTATRA410TestSet.fmDefs_Narrow : NORTATRA410TestSet.fmDefs_Std)
				.Select(d => new KeyValuePair<string, NORTATRA410TestSet.FmDef>(d.Qmax + " (DN" + d.DN + ")", d)).ToList();
			// Undefined always heads the list and is shown as "не задавать". Because it comes
			// first, a freshly filled list selects it.
			cbPrecision.DataSource = new[] { PrecisionLevel.Undefined }.Concat(PrecisionLevel.AllLevels.Where(x => x.OrificeType == orifice))
				.Select(p => new KeyValuePair<string, PrecisionLevel>(p == PrecisionLevel.Undefined ? "не задавать" : p.Description, p)).ToList();
		}
	}
}
