/*
 * Shows a fixed-size read-only grid whose cells a test thread fills. Each public method routes its
 * work through onUi, so it can be called from either the test thread or the UI thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Technolog
{
	/// <summary>
	/// Таблица результатов теста: строки величин, столбцы по заголовкам. Ячейки заполняются из
	/// потока теста; ячейка "!" отмечает выход за диапазон.
	/// </summary>
	public class ResultsTableFrame : TechUserControl
	{
		private DataGridView grid = new DataGridView()
		{
			Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
			AllowUserToResizeRows = false, RowHeadersVisible = false, ScrollBars = ScrollBars.None,
			SelectionMode = DataGridViewSelectionMode.CellSelect
		};

		public ResultsTableFrame(string[] headers, int[] widths, int rows)
		{
			for (int i = 0; i < headers.Length; i++)
				grid.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = headers[i], Width = widths[i], SortMode = DataGridViewColumnSortMode.NotSortable });
			grid.Rows.Add(rows);
			Controls.Add(grid);
			// The height is sized so every row shows without scrolling: header height plus rows
			// times the template row height, with 4 pixels to spare.
			Height = grid.ColumnHeadersHeight + rows * grid.RowTemplate.Height + 4;
		}

		private void onUi(Action a)
		{
			// Invoke blocks the calling thread until the UI thread has run the action, so a caller
			// sees its change applied when the method returns.
			if (InvokeRequired) Invoke(a); else a();
		}

		public void SetCell(int col, int row, string text)
		{
			onUi(() =>
			{
				grid[col, row].Value = text;
				if (text == "!") grid[col, row].Style.ForeColor = Color.Red;
			});
		}

		public void RefreshGrid()
		{
			onUi(grid.Refresh);
		}

		public override void ResetVisuals()
		{
			onUi(() =>
			{
				foreach (DataGridViewRow r in grid.Rows)
					foreach (DataGridViewCell c in r.Cells)
						c.Value = null;
			});
		}
	}
}
