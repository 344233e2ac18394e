/*
 * Shows per-device coefficient rows in a grid bound to a data source and passes serial-number
 * input and button clicks to the owning PrintCoeffs. Selecting rows writes their serials into the
 * text box, which calls the owner's OnSerialChanged; SelectDevRows works the other way, selecting
 * rows by serial while the selection handler is muted. attachDataSource, RefreshTable and
 * SetEnabled move onto the UI thread when called from another thread. Rows whose commState is not
 * COMMS_OK_STR are painted yellow.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	public partial class PrintCoeffsFrame : TechUserControl
    {
	    readonly PrintCoeffs test;

        public PrintCoeffsFrame(PrintCoeffs owner)
        {
            InitializeComponent();

            // AutoGenerateColumns = false: не создавать колонки для всех свойств данных.
	        grid.AutoGenerateColumns = false;
            grid.AllowUserToAddRows = false;

            // Enable double-buffering on grid.
            if(!SystemInformation.TerminalServerSession)
		        grid.GetType().GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(grid, true, null);

            test = owner;
            ResetVisuals();
        }

        public void attachDataSource(object dataSource)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object>(attachDataSource), new object[]{dataSource});
                return;
            }
            grid.DataSource = dataSource;
        }

        public override void ResetVisuals()
        {
            // A null source empties the grid.
            attachDataSource(null);
            buttonPrint.Enabled = false;
            buttonExit.Enabled = true;
            textBoxSerialNo.Text = "";
        }

        internal void RefreshTable()
        {
	        if(InvokeRequired)
	        {
		        Invoke(new Action(RefreshTable));
				return;
	        }
	        grid.Refresh();
        }

	    internal void grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
	    {
			PrintCoeffs.CoeffsDataP row = grid.Rows[e.RowIndex].DataBoundItem as PrintCoeffs.CoeffsDataP;
			if(row == null)
				return;

		    if(row.commState != PrintCoeffs.COMMS_OK_STR)
		    {
			    e.CellStyle.BackColor = Color.Yellow;
			    return;
		    }

		    e.CellStyle.BackColor = grid.DefaultCellStyle.BackColor;
	    }

        public void SetEnabled(Control c, bool isEnabled)
        {
            if (this.InvokeRequired)
            {
                // BeginInvoke does not wait, unlike attachDataSource and RefreshTable, so the
                // state may change after this method returns.
                this.BeginInvoke(new Action<Control, bool>(SetEnabled), new object[] { c, isEnabled });
                return;
            }
            c.Enabled = isEnabled;
        }

        public void Enable()
        {
        }

        public void Disable()
        {
        }

		private void exitButton_Click(object sender, EventArgs e)
		{
		}

        private void readButton_Click(object sender, EventArgs e)
        {
        }

        private void textBoxSerialNo_TextChanged(object sender, EventArgs e)
        {
            // Clearing the box, as ResetVisuals does, never notifies the owner.
            if (textBoxSerialNo.Text.Length > 0)
            {
                test.OnSerialChanged(textBoxSerialNo.Text);
            }
        }

		/// <summary>
		/// True only while SelectDevRows changes the selection, so grid_SelectionChanged does not
		/// write serials back into the text box and call OnSerialChanged again.
		/// </summary>
		bool inhibitSelEvent;

		private void grid_SelectionChanged(object sender, EventArgs e)
		{
			if(inhibitSelEvent)
				return;

			List<int> sns = new List<int>();
			for(int i = 0; i < grid.SelectedRows.Count; i++)
			{
				var row = grid.SelectedRows[i].DataBoundItem as PrintCoeffs.CoeffsDataP;
				if(row != null)
					sns.Add(row.SN);
			}
			sns.Sort();

			// For selected serials 12, 5 and 9 this gives "5,9,12", and setting Text raises
			// textBoxSerialNo_TextChanged.
			textBoxSerialNo.Text = string.Join(",", sns);
		}

		private void buttonSelAll_Click(object sender, EventArgs e)
		{
			foreach(DataGridViewRow row in grid.Rows)
			{
				// Each row selected here raises SelectionChanged, which rebuilds the text box each
				// time.
				if(row.DataBoundItem is PrintCoeffs.CoeffsDataP)
					row.Selected = true;
			}
		}

		internal PrintCoeffs.CoeffsDataP[] SelectDevRows(int[] serialNumbers)
		{
			inhibitSelEvent = true;
			var foundRows = new List<PrintCoeffs.CoeffsDataP>();
			try
			{
				int curRowIdx = -1;

				foreach(DataGridViewRow row in grid.Rows)
				{
					var dev = row.DataBoundItem as PrintCoeffs.CoeffsDataP;
					if(serialNumbers.Contains(dev.SN))
					{
						row.Selected = true;
						curRowIdx = row.Index;
						foundRows.Add(dev);
					}
					else
						row.Selected = false;
				}

				// With no matching serial, the grid is left with no current cell.
				if(curRowIdx < 0)
					grid.CurrentCell = null;

				return foundRows.ToArray();
			}
			finally
			{
				// The flag is cleared even if matching throws, so selection events resume.
				inhibitSelEvent = false;
			}
		}

		private void buttonCancel_Click(object sender, EventArgs e)
		{
			test.ExitButtonClicked();
		}

		private void buttonPrint_Click(object sender, EventArgs e)
		{
			test.PrintButtonClicked();
		}
	}
}
