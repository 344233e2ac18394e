using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Корректировка нуля (CorrZ): K расходомеров, его среднее, пределы и СКО с начала усреднения;
	/// кнопка строки запрашивает системную диагностику расходомера.
	/// </summary>
	public class CorrZFrame : DevicesGridFrame
	{
		private Label status = new Label() { Dock = DockStyle.Top, Height = 20 };
		private DataGridViewButtonColumn diagColumn = new DataGridViewButtonColumn() { HeaderText = "", Text = "Диагностика", UseColumnTextForButtonValue = true, Width = 90 };
		private string elapsed = "00:00:00";
		private int errCnt;

		public CorrZFrame(CorrZ owner, Action onStartAveraging, Action onZCorrClick)
		{
			AddColumn("NT", "NT");
			AddColumn("SN", "Зав. №");
			AddColumn("DN", "DN");
			AddColumn("K", "K", true, "G6");
			AddColumn("Kavg", "Kср", true, "G6");
			AddColumn("Kmin", "Kmin", true, "G6");
			AddColumn("Kmax", "Kmax", true, "G6");
			AddColumn("sK", "СКО K", true, "G3");
			AddColumn("commError", "Связь");
			grid.Columns.Add(diagColumn);
			grid.CellContentClick += (s, e) =>
			{
				var m = e.RowIndex >= 0 && e.ColumnIndex == diagColumn.Index ? grid.Rows[e.RowIndex].DataBoundItem as CorrZ.MeterData : null;
				if (m != null) owner.requestDiags(m.SN, m.NT);
			};
			AddButton("Сначала", onStartAveraging);
			AddButton("Коррекция Z", onZCorrClick);
			Controls.Add(status);
			showStatus();
		}

		/// <summary>
		/// Доступность таблицы и кнопок; задаётся и из потока теста
		/// </summary>
		public new bool Enabled
		{
			get { return base.Enabled; }
			set
			{
				if (InvokeRequired) Invoke(new Action(() => base.Enabled = value));
				else base.Enabled = value;
			}
		}

		/// <summary>
		/// Без ожидания: тест обновляет таблицу, держа блокировку списка расходомеров, которую ждут
		/// и кнопки
		/// </summary>
		public new void RefreshTable()
		{
			if (InvokeRequired) BeginInvoke(new Action(grid.Refresh)); else grid.Refresh();
		}

		public void attachDataSource(List<CorrZ.MeterData> list)
		{
			attachDataSource(new BindingList<CorrZ.MeterData>(list));
		}

		/// <summary>
		/// Время с начала усреднения
		/// </summary>
		public void SetElapsedLabel(string text)
		{
			elapsed = text;
			showStatus();
		}

		/// <summary>
		/// Число переподключений после ошибок связи
		/// </summary>
		public void SetAdsErrCnt(int n)
		{
			errCnt = n;
			showStatus();
		}

		private void showStatus()
		{
			string text = string.Format("Усреднение: {0}   переподключений: {1}", elapsed, errCnt);
			if (InvokeRequired) BeginInvoke(new Action(() => status.Text = text));
			else status.Text = text;
		}

		public override void ResetVisuals()
		{
			base.ResetVisuals();
			elapsed = "00:00:00";
			errCnt = 0;
			showStatus();
		}
	}
}
