/*
 * A WinForms control showing a fixed table of twenty analog input rows (current, resistance,
 * frequency and count), each with its allowed range, latest measured value and an out-of-range
 * mark. The constructor fills the signal and circuit labels once. SetRanges must run before SetIRF
 * or SetN, because showSigs checks each value against the ranges SetRanges stores. Every public
 * update marshals to the UI thread with Invoke before touching the grid, so worker threads can
 * call it. CellFormatting tints flagged rows, and ResetVisuals blanks every cell from the range
 * column rightwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Globalization;

namespace Technolog.Sp6T
{
    public class AnalogFrontendFrame : TechUserControl
    {
        private const int I_ROWS_START = 0;
        private const int R_ROWS_START = 8;
        private const int F_ROWS_START = 12;
        private const int N_ROWS_START = 16;


        /// <summary>
        /// Ranges stored by SetRanges and read back by SetIRF and SetN, so they must be set before
        /// any values arrive.
        /// </summary>
        FloatRange nrI, nrR, nrF, nrN;

        /// <summary>
        /// These indexes match the column order set in InitializeComponent: signal 0, circuit 1,
        /// range 2, value 3, mark 4.
        /// </summary>
        private const int RANGE_COL_IDX = 2;
        private const int VALUE_COL_IDX = 3;
        private const int EXCL_COL_IDX = 4;

        private System.ComponentModel.IContainer components = null;
        private DataGridView grid;
        private DataGridViewTextBoxColumn colSignal;
        private DataGridViewTextBoxColumn colCircuit;
        private DataGridViewTextBoxColumn colRange;
        private DataGridViewTextBoxColumn colFact;
        private DataGridViewTextBoxColumn colError;

        public AnalogFrontendFrame()
            : base()
        {
            InitializeComponent();

            Tuple<string, string>[] sigs = new Tuple<string, string>[]{
                new Tuple<string, string>("I0, мА", "X11"), new Tuple<string, string>("I0, мА", "X12"),
                new Tuple<string, string>("I1, мА", "X13"), new Tuple<string, string>("I1, мА", "X14"),
                new Tuple<string, string>("I2, мА", "X15"), new Tuple<string, string>("I2, мА", "X16"),
                new Tuple<string, string>("I3, мА", "X17"), new Tuple<string, string>("I3, мА", "X18"),
                new Tuple<string, string>("R, Ом", "X19"), new Tuple<string, string>("R, Ом", "X20"),
                new Tuple<string, string>("R, Ом", "X21"), new Tuple<string, string>("R, Ом", "X22"),
                new Tuple<string, string>("F0, Гц", "X7"), new Tuple<string, string>("F1, Гц", "X8"),
                new Tuple<string, string>("F0, Гц", "X9"), new Tuple<string, string>("F1, Гц", "X10"),
                new Tuple<string, string>("N0", "X7"), new Tuple<string, string>("N1", "X8"),
                new Tuple<string, string>("N0", "X9"), new Tuple<string, string>("N1", "X10")                    
            };

            // Rows are added in array order, so row i gets sigs[i] and the block start constants
            // stay valid.
            for( int i = 0; i < sigs.Length; i++) {
                grid.Rows.Add();
                DataGridViewRow r = grid.Rows[i];
                r.Cells[0].Value = sigs[i].Item1;
                r.Cells[1].Value = sigs[i].Item2;
            }
        }

        public override void ResetVisuals()
        {
            // Labels in columns 0 and 1 survive, but range text is cleared too, so SetRanges must
            // be called again to show it.
            for (int ci = RANGE_COL_IDX; ci < grid.ColumnCount; ci++)
            {
                for (int ri = 0; ri < grid.Rows.Count; ri++)
                {
                    grid.Rows[ri].Cells[ci].Value = "";
                }
            }
        }

        public void RefreshGrid()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(RefreshGrid));
                return;
            }
            grid.Refresh();
        }

        delegate void setRangesDlg(FloatRange rI, FloatRange rR, FloatRange rF, FloatRange rN);
        public void SetRanges(FloatRange rI, FloatRange rR, FloatRange rF, FloatRange rN)
        {
            
            if (InvokeRequired)
            {
                Invoke(new setRangesDlg(SetRanges), new object[] { rI, rR, rF, rN });
                return;
            }

            nrI = rI; nrR = rR; nrF = rF; nrN = rN;

            for (int i = 0; i < 8; i++)
            {
                grid.Rows[i].Cells[RANGE_COL_IDX].Value =
                    rI.Min.ToString() + " .. " + rI.Max.ToString();
            }

            for (int i = 0; i < 4; i++)
            {
                grid.Rows[R_ROWS_START + i].Cells[RANGE_COL_IDX].Value =
                    rR.Min.ToString() + " .. " + rR.Max.ToString();
            }

            // F and N both have four rows, so one loop fills both blocks.
            for (int i = 0; i < 4; i++)
            {
                grid.Rows[F_ROWS_START + i].Cells[RANGE_COL_IDX].Value =
                    rF.Min.ToString() + " .. " + rF.Max.ToString();
                grid.Rows[N_ROWS_START + i].Cells[RANGE_COL_IDX].Value =
                    rN.Min.ToString() + " .. " + rN.Max.ToString();
            }
        }

        delegate void showSigDlg(string[] values, FloatRange range, int startRow);
        void showSigs(string[] values, FloatRange range, int startRow)
        {
            if (InvokeRequired)
            {
                Invoke(new showSigDlg(showSigs), new object[] { values, range, startRow });
                return;
            }

            for (int i = 0; i < values.Length; i++)
            {
                grid.Rows[startRow + i].Cells[VALUE_COL_IDX].Value = values[i];
                // Values use '.' as the decimal point; the "!" mark stays until ResetVisuals.
                if (!range.Check(Convert.ToDouble(values[i], CultureInfo.InvariantCulture)))
                {
                    grid.Rows[startRow + i].Cells[EXCL_COL_IDX].Value = "!";
                }
            }
        }


        /// <summary>
        /// The I, R and F blocks update together while N counts come separately through SetN; both
        /// end with a repaint so the new marks get recoloured.
        /// </summary>
        public void SetIRF(string[] aI, string[] aR, string[] aF) 
        {
            showSigs(aI, nrI, I_ROWS_START);
            showSigs(aR, nrR, R_ROWS_START);
            showSigs(aF, nrF, F_ROWS_START);
            RefreshGrid();
        }

        public void SetN(string[] aN)
        {
            showSigs(aN, nrN, N_ROWS_START);
            RefreshGrid();
        }

        private void grid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            // For example, if row 5 carries "!", both its value and mark cells get the light red
            // background.
            if (e.ColumnIndex == colFact.Index || e.ColumnIndex == colError.Index)
            {
                if (Convert.ToString(grid.Rows[e.RowIndex].Cells[colError.Index].Value) == "!")
                {
                    e.CellStyle.BackColor = ControlPaint.Light(ControlPaint.LightLight(System.Drawing.Color.Red));
                }
            }
        }

        /// <summary>
        /// Frees the designer container when disposing, then lets the base class release the
        /// control itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            this.grid = new DataGridView();
            this.colSignal = new DataGridViewTextBoxColumn();
            this.colCircuit = new DataGridViewTextBoxColumn();
            this.colRange = new DataGridViewTextBoxColumn();
            this.colFact = new DataGridViewTextBoxColumn();
            this.colError = new DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
            this.SuspendLayout();
            // 
            // grid
            // 
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            headerStyle.BackColor = System.Drawing.SystemColors.Control;
            headerStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            headerStyle.ForeColor = System.Drawing.SystemColors.WindowText;
            headerStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            headerStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            headerStyle.WrapMode = DataGridViewTriState.True;
            this.grid.ColumnHeadersDefaultCellStyle = headerStyle;
            this.grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grid.Columns.AddRange(new DataGridViewColumn[] {
                this.colSignal,
                this.colCircuit,
                this.colRange,
                this.colFact,
                this.colError});
            cellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            cellStyle.BackColor = System.Drawing.SystemColors.Window;
            cellStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            cellStyle.ForeColor = System.Drawing.SystemColors.ControlText;
            cellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
            cellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
            cellStyle.WrapMode = DataGridViewTriState.False;
            this.grid.DefaultCellStyle = cellStyle;
            this.grid.Location = new System.Drawing.Point(3, 3);
            this.grid.Name = "grid";
            this.grid.Size = new System.Drawing.Size(427, 482);
            this.grid.TabIndex = 0;
            this.grid.CellFormatting += new DataGridViewCellFormattingEventHandler(this.grid_CellFormatting);
            // 
            // colSignal
            // 
            this.colSignal.HeaderText = "Сигнал";
            this.colSignal.Name = "colSignal";
            this.colSignal.Width = 80;
            // 
            // colCircuit
            // 
            this.colCircuit.HeaderText = "Цепь";
            this.colCircuit.Name = "colCircuit";
            this.colCircuit.Width = 40;
            // 
            // colRange
            // 
            this.colRange.HeaderText = "Диапазон";
            this.colRange.Name = "colRange";
            // 
            // colFact
            // 
            this.colFact.HeaderText = "Фактическое";
            this.colFact.Name = "colFact";
            // 
            // colError
            // 
            this.colError.HeaderText = "!";
            this.colError.Name = "colError";
            this.colError.Width = 30;
            // 
            // AnalogFrontendFrame
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.grid);
            this.Name = "DirectMeasureFrame";
            this.Size = new System.Drawing.Size(433, 491);
            ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
