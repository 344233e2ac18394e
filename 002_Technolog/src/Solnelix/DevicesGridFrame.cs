/*
 * A base panel for device tables. Subclasses add columns with AddColumn and buttons with AddButton
 * in their constructors; the test code then binds an IBindingList with attachDataSource and calls
 * RefreshTable as rows change. Every public method runs on the UI thread through onUi, which
 * blocks the caller until the work is done.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Таблица расходомеров линии и кнопки под ней; методы вызываются и из потока теста.
	/// </summary>
	public class DevicesGridFrame : TechUserControl
	{
		/// <summary>
		/// AutoGenerateColumns is off, so only the columns from AddColumn appear, each bound by
		/// DataPropertyName to a property of the list items.
		/// </summary>
		public DataGridView grid = new DataGridView()
		{
			Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
			RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.CellSelect
		};
		private FlowLayoutPanel buttons = new FlowLayoutPanel() { Dock = DockStyle.Bottom, Height = 32, AutoSize = true };

		protected DevicesGridFrame()
		{
			Height = 200;
			Controls.Add(grid);
			Controls.Add(buttons);
		}

		/// <summary>
		/// Столбец свойства строки; format - формат чисел
		/// </summary>
		protected void AddColumn(string property, string header, bool readOnly = true, string format = null)
		{
			var col = new DataGridViewTextBoxColumn() { DataPropertyName = property, HeaderText = header, ReadOnly = readOnly, Width = 70 };
			col.DefaultCellStyle.Format = format;
			grid.Columns.Add(col);
		}

		protected Button AddButton(string text, Action onClick)
		{
			var b = new Button() { Text = text, AutoSize = true };
			b.Click += (s, e) => onClick();
			buttons.Controls.Add(b);
			return b;
		}

		private void onUi(Action a)
		{
			if (InvokeRequired) Invoke(a); else a();
		}

		public void SetEnabled(Control c, bool enabled)
		{
			onUi(() => c.Enabled = enabled);
		}

		public void attachDataSource(IBindingList list)
		{
			onUi(() => grid.DataSource = list);
		}

		public void RefreshTable()
		{
			onUi(grid.Refresh);
		}

		public override void ResetVisuals()
		{
			// Detaching the data source empties the table, but the columns stay.
			onUi(() => grid.DataSource = null);
		}
	}
}
