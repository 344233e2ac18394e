namespace Technolog
{
	partial class MainForm
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.menuStrip = new System.Windows.Forms.MenuStrip();
			this.miProfile = new System.Windows.Forms.ToolStripMenuItem();
			this.miOpenProfile = new System.Windows.Forms.ToolStripMenuItem();
			this.miExit = new System.Windows.Forms.ToolStripMenuItem();
			this.miSettings = new System.Windows.Forms.ToolStripMenuItem();
			this.miHelp = new System.Windows.Forms.ToolStripMenuItem();
			this.miAbout = new System.Windows.Forms.ToolStripMenuItem();
			this.toolStrip = new System.Windows.Forms.ToolStrip();
			this.btnStart = new System.Windows.Forms.ToolStripButton();
			this.btnStop = new System.Windows.Forms.ToolStripButton();
			this.splitContainer = new System.Windows.Forms.SplitContainer();
			this.testsPanel = new System.Windows.Forms.FlowLayoutPanel();
			this.cbParamsObject = new System.Windows.Forms.ComboBox();
			this.paramGrid = new System.Windows.Forms.PropertyGrid();
			this.statusStrip = new System.Windows.Forms.StatusStrip();
			this.lblRun = new System.Windows.Forms.ToolStripStatusLabel();
			this.stat1 = new System.Windows.Forms.ToolStripStatusLabel();
			this.stat2 = new System.Windows.Forms.ToolStripStatusLabel();
			this.stat3 = new System.Windows.Forms.ToolStripStatusLabel();
			this.stat4 = new System.Windows.Forms.ToolStripStatusLabel();
			this.splitContainer.Panel1.SuspendLayout();
			this.splitContainer.Panel2.SuspendLayout();
			this.splitContainer.SuspendLayout();
			this.SuspendLayout();
			// 
			// menuStrip
			// 
			this.menuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.miProfile, this.miSettings, this.miHelp });
			this.miProfile.Text = "Профиль";
			this.miProfile.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.miOpenProfile, new System.Windows.Forms.ToolStripSeparator(), this.miExit });
			this.miOpenProfile.Text = "Открыть...";
			this.miOpenProfile.Click += new System.EventHandler(this.miOpenProfile_Click);
			this.miExit.Text = "Выход";
			this.miExit.Click += new System.EventHandler(this.miExit_Click);
			this.miSettings.Text = "Настройки...";
			this.miSettings.Click += new System.EventHandler(this.miSettings_Click);
			this.miHelp.Text = "Справка";
			this.miHelp.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] { this.miAbout });
			this.miAbout.Text = "О программе";
			this.miAbout.Click += new System.EventHandler(this.miAbout_Click);
			// 
			// toolStrip
			// 
			this.toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.btnStart, this.btnStop });
			this.btnStart.Text = "Старт";
			this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
			this.btnStop.Text = "Стоп";
			this.btnStop.Enabled = false;
			this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
			// 
			// splitContainer
			// 
			this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
			this.splitContainer.Panel1.Controls.Add(this.testsPanel);
			this.splitContainer.Panel2.Controls.Add(this.paramGrid);
			this.splitContainer.Panel2.Controls.Add(this.cbParamsObject);
			this.splitContainer.FixedPanel = System.Windows.Forms.FixedPanel.Panel2;
			// 
			// testsPanel
			// 
			this.testsPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.testsPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
			this.testsPanel.WrapContents = false;
			this.testsPanel.AutoScroll = true;
			this.testsPanel.Resize += new System.EventHandler(this.testsPanel_Resize);
			// 
			// cbParamsObject
			// 
			this.cbParamsObject.Dock = System.Windows.Forms.DockStyle.Top;
			this.cbParamsObject.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbParamsObject.SelectedIndexChanged += new System.EventHandler(this.cbParamsObject_SelectedIndexChanged);
			// 
			// paramGrid
			// 
			this.paramGrid.Dock = System.Windows.Forms.DockStyle.Fill;
			this.paramGrid.ToolbarVisible = false;
			this.paramGrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.paramGrid_PropertyValueChanged);
			// 
			// statusStrip
			// 
			this.statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.lblRun, this.stat1, this.stat2, this.stat3, this.stat4 });
			this.lblRun.Spring = true;
			this.lblRun.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// MainForm
			// 
			this.ClientSize = new System.Drawing.Size(960, 680);
			this.Controls.Add(this.splitContainer);
			this.Controls.Add(this.toolStrip);
			this.Controls.Add(this.menuStrip);
			this.Controls.Add(this.statusStrip);
			this.MainMenuStrip = this.menuStrip;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
			this.splitContainer.Panel1.ResumeLayout(false);
			this.splitContainer.Panel2.ResumeLayout(false);
			this.splitContainer.ResumeLayout(false);
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.MenuStrip menuStrip;
		private System.Windows.Forms.ToolStripMenuItem miProfile;
		private System.Windows.Forms.ToolStripMenuItem miOpenProfile;
		private System.Windows.Forms.ToolStripMenuItem miExit;
		private System.Windows.Forms.ToolStripMenuItem miSettings;
		private System.Windows.Forms.ToolStripMenuItem miHelp;
		private System.Windows.Forms.ToolStripMenuItem miAbout;
		private System.Windows.Forms.ToolStrip toolStrip;
		private System.Windows.Forms.ToolStripButton btnStart;
		private System.Windows.Forms.ToolStripButton btnStop;
		private System.Windows.Forms.SplitContainer splitContainer;
		private System.Windows.Forms.FlowLayoutPanel testsPanel;
		private System.Windows.Forms.ComboBox cbParamsObject;
		private System.Windows.Forms.PropertyGrid paramGrid;
		private System.Windows.Forms.StatusStrip statusStrip;
		private System.Windows.Forms.ToolStripStatusLabel lblRun;
		private System.Windows.Forms.ToolStripStatusLabel stat1;
		private System.Windows.Forms.ToolStripStatusLabel stat2;
		private System.Windows.Forms.ToolStripStatusLabel stat3;
		private System.Windows.Forms.ToolStripStatusLabel stat4;
	}
}
