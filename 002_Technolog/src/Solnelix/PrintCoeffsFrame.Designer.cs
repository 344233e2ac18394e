namespace Technolog.Solnelix
{
	partial class PrintCoeffsFrame
	{
		/// <summary> 
		/// Требуется переменная конструктора.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		public System.Windows.Forms.DataGridView grid;
		public System.Windows.Forms.TextBox textBoxSerialNo;
		private System.Windows.Forms.Label label1;
		public System.Windows.Forms.Button buttonPrint;
		private System.Windows.Forms.Button buttonExit;
		private System.Windows.Forms.Button buttonSelAll;
		private System.Windows.Forms.DataGridViewTextBoxColumn colSN;
		private System.Windows.Forms.DataGridViewTextBoxColumn colQmax;
		private System.Windows.Forms.DataGridViewTextBoxColumn colKZ;
		private System.Windows.Forms.DataGridViewTextBoxColumn colKV;
		private System.Windows.Forms.DataGridViewTextBoxColumn colKN;
		private System.Windows.Forms.DataGridViewTextBoxColumn colZS2;
		private System.Windows.Forms.DataGridViewTextBoxColumn colS2;
        private System.Windows.Forms.DataGridViewTextBoxColumn colS1;
		private System.Windows.Forms.DataGridViewTextBoxColumn commState;

		/// <summary> 
		/// Освободить все используемые ресурсы.
		/// </summary>
		/// <param name="disposing">истинно, если управляемый ресурс должен быть удален; иначе ложно.</param>
		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Код, автоматически созданный конструктором компонентов

		/// <summary> 
		/// Требуемый метод для поддержки конструктора — не изменяйте 
		/// содержимое этого метода с помощью редактора кода.
		/// </summary>
		private void InitializeComponent()
		{
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
			System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
			this.grid = new System.Windows.Forms.DataGridView();
			this.textBoxSerialNo = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.buttonPrint = new System.Windows.Forms.Button();
			this.buttonExit = new System.Windows.Forms.Button();
			this.buttonSelAll = new System.Windows.Forms.Button();
			this.colSN = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colQmax = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colKZ = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colKV = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colKN = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colZS2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colS2 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.colS1 = new System.Windows.Forms.DataGridViewTextBoxColumn();
			this.commState = new System.Windows.Forms.DataGridViewTextBoxColumn();
			((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
			this.SuspendLayout();
			//
			// grid
			//
			this.grid.AllowUserToAddRows = false;
			this.grid.AllowUserToDeleteRows = false;
			this.grid.AllowUserToResizeRows = false;
			this.grid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
						| System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.grid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
			this.grid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
			        	this.colSN,
			        	this.colQmax,
			        	this.colKZ,
			        	this.colKV,
			        	this.colKN,
			        	this.colZS2,
			        	this.colS2,
			        	this.colS1,
			        	this.commState});
			this.grid.Location = new System.Drawing.Point(3, 4);
			this.grid.Name = "grid";
			this.grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
			this.grid.Size = new System.Drawing.Size(618, 389);
			this.grid.TabIndex = 1;
			this.grid.CellFormatting += new System.Windows.Forms.DataGridViewCellFormattingEventHandler(this.grid_CellFormatting);
			this.grid.SelectionChanged += new System.EventHandler(this.grid_SelectionChanged);
			//
			// textBoxSerialNo
			//
			this.textBoxSerialNo.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.textBoxSerialNo.Location = new System.Drawing.Point(290, 415);
			this.textBoxSerialNo.Name = "textBoxSerialNo";
			this.textBoxSerialNo.Size = new System.Drawing.Size(164, 20);
			this.textBoxSerialNo.TabIndex = 2;
			this.textBoxSerialNo.TextChanged += new System.EventHandler(this.textBoxSerialNo_TextChanged);
			//
			// label1
			//
			this.label1.Anchor = System.Windows.Forms.AnchorStyles.None;
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(125, 418);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(159, 13);
			this.label1.TabIndex = 3;
			this.label1.Text = "Заводской номер / штрих-код";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			//
			// buttonPrint
			//
			this.buttonPrint.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
						| System.Windows.Forms.AnchorStyles.Right)));
			this.buttonPrint.Enabled = false;
			this.buttonPrint.Location = new System.Drawing.Point(176, 459);
			this.buttonPrint.Name = "buttonPrint";
			this.buttonPrint.Size = new System.Drawing.Size(308, 23);
			this.buttonPrint.TabIndex = 12;
			this.buttonPrint.Text = "Печать";
			this.buttonPrint.UseVisualStyleBackColor = true;
			this.buttonPrint.Click += new System.EventHandler(this.buttonPrint_Click);
			//
			// buttonExit
			//
			this.buttonExit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.buttonExit.Location = new System.Drawing.Point(500, 459);
			this.buttonExit.Name = "buttonExit";
			this.buttonExit.Size = new System.Drawing.Size(90, 23);
			this.buttonExit.TabIndex = 13;
			this.buttonExit.Text = "Выход";
			this.buttonExit.UseVisualStyleBackColor = true;
			this.buttonExit.Click += new System.EventHandler(this.buttonCancel_Click);
			//
			// buttonSelAll
			//
			this.buttonSelAll.Location = new System.Drawing.Point(111, 459);
			this.buttonSelAll.Name = "buttonSelAll";
			this.buttonSelAll.Size = new System.Drawing.Size(47, 23);
			this.buttonSelAll.TabIndex = 14;
			this.buttonSelAll.Text = "+ все";
			this.buttonSelAll.UseVisualStyleBackColor = true;
			this.buttonSelAll.Click += new System.EventHandler(this.buttonSelAll_Click);
			//
			// colSN
			//
			this.colSN.DataPropertyName = "SN";
			this.colSN.HeaderText = "Зав. номер";
			this.colSN.Name = "colSN";
			this.colSN.ReadOnly = true;
			this.colSN.Width = 70;
			//
			// colQmax
			//
			this.colQmax.DataPropertyName = "Qmax";
			this.colQmax.HeaderText = "Qmax м³/ч";
			this.colQmax.Name = "colQmax";
			this.colQmax.ReadOnly = true;
			this.colQmax.Width = 50;
			//
			// colKZ
			//
			this.colKZ.DataPropertyName = "kZ";
			this.colKZ.HeaderText = "kZ";
			this.colKZ.Name = "colKZ";
			this.colKZ.ReadOnly = true;
			this.colKZ.Width = 50;
			//
			// colKV
			//
			this.colKV.DataPropertyName = "kV";
			this.colKV.HeaderText = "kВ";
			this.colKV.Name = "colKV";
			this.colKV.ReadOnly = true;
			this.colKV.Width = 70;
			//
			// colKN
			//
			this.colKN.DataPropertyName = "kN";
			this.colKN.HeaderText = "kН";
			this.colKN.Name = "colKN";
			this.colKN.ReadOnly = true;
			this.colKN.Width = 70;
			//
			// colZS2
			//
			this.colZS2.DataPropertyName = "ZS2";
			this.colZS2.HeaderText = "код ZS2";
			this.colZS2.Name = "colZS2";
			this.colZS2.ReadOnly = true;
			this.colZS2.Width = 70;
			//
			// colS2
			//
			this.colS2.DataPropertyName = "SwS2";
			dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			this.colS2.DefaultCellStyle = dataGridViewCellStyle3;
			this.colS2.HeaderText = "ключ S2";
			this.colS2.Name = "colS2";
			this.colS2.ReadOnly = true;
			this.colS2.Width = 50;
			//
			// colS1
			//
			this.colS1.DataPropertyName = "SwS1";
			dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
			this.colS1.DefaultCellStyle = dataGridViewCellStyle4;
			this.colS1.HeaderText = "ключ S1";
			this.colS1.Name = "colS1";
			this.colS1.Width = 50;
			//
			// commState
			//
			this.commState.DataPropertyName = "commState";
			this.commState.HeaderText = "связь";
			this.commState.Name = "commState";
			this.commState.ReadOnly = true;
			this.commState.Width = 50;
			//
			// PrintCoeffsFrame
			//
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.buttonSelAll);
			this.Controls.Add(this.buttonExit);
			this.Controls.Add(this.buttonPrint);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.textBoxSerialNo);
			this.Controls.Add(this.grid);
			this.Name = "PrintCoeffsFrame";
			this.Size = new System.Drawing.Size(603, 498);
			((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion
	}
}
