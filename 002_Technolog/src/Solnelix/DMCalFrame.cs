/*
 * Shows the flowmeters of a MeasureData list in a grid, with a panel for the reference flow and
 * line status. Every button sends one EventKind to the single onEvent callback. Calibration mode
 * adds the checkbox, Qп and warnings columns and the adjustment buttons. The test thread drives
 * the frame through the setters. onUi waits for the UI thread, while onUiAsync only queues, so
 * nothing blocks while the meter list lock is held. setGaugeRanges should come before
 * setGaugeArrow, since until then every flow reads as outside the windows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Измерение расхода и юстировка на стенде (DMCal): эталонный расход Qэ, таблица расходомеров
	/// (расход, средний, погрешности, предупреждения), средний расход линии против окон юстировки
	/// kZ, kN, kV и кнопки; о действиях оператора сообщает onEvent.
	/// </summary>
	public class DMCalFrame : DevicesGridFrame
	{
		public enum EventKind { etaFlowChanged, RestartAveraging, SampleQp, gK, kV, kN, kZ, exit, toggleSelectAll }

		public readonly FlowLayoutPanel panelTestControls = new FlowLayoutPanel() { Dock = DockStyle.Top, AutoSize = true };
		public readonly Label labelC = new Label() { AutoSize = true };
		public readonly Label labelStableTimer = new Label() { AutoSize = true, Text = "---" };
		public readonly Label label_totSQ = new Label() { AutoSize = true };
		private Label labelGauge = new Label() { AutoSize = true };
		private Label labelErrCnt = new Label() { AutoSize = true };
		private TextBox tbEtaFlow = new TextBox() { Width = 80 };
		private Action<EventKind> onEvent;
		private double? etaFlow;
		private bool settingEtaFlow;
		private FloatRange gaugeKZ, gaugeKN, gaugeKV;

		public DMCalFrame(DMCal.TestMode mode, Action<EventKind> onEvent)
		{
			this.onEvent = onEvent;
			Height = 320;
			bool cal = mode == DMCal.TestMode.Calibration;
			if (cal)
			{
				var col = new DataGridViewCheckBoxColumn() { DataPropertyName = "Enabled", HeaderText = "Юст.", Width = 40 };
				grid.Columns.Add(col);
				// Commits a checkbox click at once, so the bound Enabled value changes immediately
				// instead of when the cell loses focus.
				grid.CurrentCellDirtyStateChanged += (s, e) => grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
			}
			AddColumn("serialNo", "Зав. №");
			AddColumn("Q", "Q, м³/ч", true, "G5");
			AddColumn("Qavg", "Qср, м³/ч", true, "G5");
			if (cal) AddColumn("Qp", "Qп, м³/ч", true, "G5");
			AddColumn("err", "δ, %", true, "F2");
			AddColumn("errAvg", "δср, %", true, "F2");
			AddColumn("sD1e", "±δдоп, %", true, "F2");
			AddColumn("Kvar", "Kвар, %", true, "F3");
			if (cal) AddColumn("Warnings", "Предупреждения");
			AddColumn("commError", "Связь");
			grid.CellFormatting += (s, e) =>
			{
				// Cells holding CalWarnings values are shown as text from DMCal.WarningsToStr.
				if (e.Value is CalWarnings)
				{
					e.Value = DMCal.WarningsToStr((CalWarnings)e.Value);
					e.FormattingApplied = true;
				}
			};

			panelTestControls.Controls.AddRange(new Control[] {
				new Label() { AutoSize = true, Text = "Qэ, м³/ч:" }, tbEtaFlow, labelC,
				new Label() { AutoSize = true, Text = "Стабильно:" }, labelStableTimer,
				labelGauge, new Label() { AutoSize = true, Text = "δQ линии, %:" }, label_totSQ, labelErrCnt });
			Controls.Add(panelTestControls);
			tbEtaFlow.TextChanged += (s, e) =>
			{
				double v;
				// Accepts a comma or a dot: "12,5" gives 12.5. Empty text, text that is not a
				// number, "0" or "-3" give null.
				etaFlow = double.TryParse(tbEtaFlow.Text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v > 0 ? v : (double?)null;
				// The event is raised even when parsing gives null, but not while the EtaFlow
				// setter writes the box.
				if (!settingEtaFlow) onEvent(EventKind.etaFlowChanged);
			};

			AddButton("Сначала", () => onEvent(EventKind.RestartAveraging));
			if (cal)
			{
				AddButton("Qп", () => onEvent(EventKind.SampleQp));
				AddButton("gK", () => onEvent(EventKind.gK));
				AddButton("kV", () => onEvent(EventKind.kV));
				AddButton("kN", () => onEvent(EventKind.kN));
				AddButton("kZ", () => onEvent(EventKind.kZ));
				AddButton("Все/ни одного", () => onEvent(EventKind.toggleSelectAll));
			}
			AddButton("Выход", () => onEvent(EventKind.exit));
		}

		/// <summary>
		/// Эталонный расход Qэ; null - не введён. Читается и из потока теста.
		/// </summary>
		public double? EtaFlow
		{
			get { return etaFlow; }
			set
			{
				// Runs synchronously, so when the setter returns, TextChanged has already updated
				// etaFlow. Setting 0 writes "0", which reads back as null.
				onUi(() =>
				{
					settingEtaFlow = true;
					tbEtaFlow.Text = value == null ? "" : value.Value.ToString(CultureInfo.InvariantCulture);
					settingEtaFlow = false;
				});
			}
		}

		/// <summary>
		/// Доступность таблицы и кнопок; задаётся и из потока теста
		/// </summary>
		public new bool Enabled
		{
			get { return base.Enabled; }
			set { onUi(() => base.Enabled = value); }
		}

		private void onUi(Action a)
		{
			// Invoke blocks the calling thread until the UI thread has run the action.
			if (InvokeRequired) Invoke(a); else a();
		}

		/// <summary>
		/// Без ожидания: тест обновляет экран, держа блокировку списка расходомеров, которую ждут и
		/// кнопки
		/// </summary>
		private void onUiAsync(Action a)
		{
			// BeginInvoke only queues the action and returns at once.
			if (InvokeRequired) BeginInvoke(a); else a();
		}

		public new void RefreshTable()
		{
			onUiAsync(grid.Refresh);
		}

		public void attachDataSource(List<MeasureData> list)
		{
			attachDataSource(new BindingList<MeasureData>(list));
		}

		public void SetLabelText(Label l, string text)
		{
			// Also used for the public labels labelC, labelStableTimer and label_totSQ.
			onUiAsync(() => l.Text = text);
		}

		public void SetLabelBackColor(Label l, Color c)
		{
			onUiAsync(() => l.BackColor = c);
		}

		public void SetAdsErrCnt(int n)
		{
			SetLabelText(labelErrCnt, "переподключений: " + n);
		}

		/// <summary>
		/// Окна юстировки kZ, kN и kV по эталонному расходу
		/// </summary>
		public void setGaugeRanges(FloatRange kz, FloatRange kn, FloatRange kv)
		{
			gaugeKZ = kz;
			gaugeKN = kn;
			gaugeKV = kv;
		}

		/// <summary>
		/// Средний расход линии и окно юстировки, в котором он лежит
		/// </summary>
		public void setGaugeArrow(double q)
		{
			// Windows are tried in the order kZ, kN, kV, and the first match wins. If q lies in
			// both kZ and kN, the result is "kZ". An unset window is skipped.
			string window = gaugeKZ != null && gaugeKZ.Check(q) ? "kZ" : gaugeKN != null && gaugeKN.Check(q) ? "kN"
				: gaugeKV != null && gaugeKV.Check(q) ? "kV" : "вне окон юстировки";
			SetLabelText(labelGauge, string.Format(CultureInfo.InvariantCulture, "Q линии: {0:G5} м³/ч - {1}", q, window));
		}

		/// <summary>
		/// Отметки расходомеров, участвующих в юстировке, изменены
		/// </summary>
		public void RowsVisibilityChanged()
		{
			// Only queues a grid redraw, so the Enabled marks edited in the grid show up without
			// waiting.
			RefreshTable();
		}

		public override void ResetVisuals()
		{
			base.ResetVisuals();
			// Clears the status labels synchronously and puts "---" back on the stability timer,
			// as in the constructor.
			onUi(() =>
			{
				labelC.Text = labelGauge.Text = label_totSQ.Text = labelErrCnt.Text = "";
				labelStableTimer.Text = "---";
			});
		}
	}
}
