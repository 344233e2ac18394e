using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Technolog
{
	/// <summary>
	/// Базовый класс теста профиля. Наследник выполняет проверку в InternalExecute и показывает ход
	/// работы в своих визуальных шагах.
	/// </summary>
	public abstract class Test
	{
		private List<VisualStep> steps = new List<VisualStep>();

		public string Name { get; private set; }
		public string Description { get; private set; }
		public string[] Args { get; private set; }
		public bool Enabled { get; set; }
		public TestSet OwnerSet { get; private set; }
		public TestState State { get; private set; }

		/// <summary>
		/// Визуальные шаги теста в порядке их индексов
		/// </summary>
		public VisualStep[] Steps { get { return steps.OrderBy(x => x.Index).ToArray(); } }

		protected Test(TestSet Set, string Name, string Description, string[] Args)
		{
			OwnerSet = Set;
			this.Name = Name;
			this.Description = Description;
			this.Args = Args;
		}

		internal void AddStep(VisualStep step)
		{
			steps.Add(step);
		}

		/// <summary>
		/// Собственно проверка; базовая ничего не делает.
		/// </summary>
		protected virtual void InternalExecute()
		{
		}

		private void setState(TestState state)
		{
			State = state;
			OwnerSet.OnTestStateChanged?.Invoke(this, state);
		}

		/// <summary>
		/// Выполняет тест, сообщая о его состоянии через OwnerSet.OnTestStateChanged. ETestFailure и
		/// прочие исключения дают Failed, OperationCanceledException - Cancelled; исключение
		/// передаётся вызывающему.
		/// </summary>
		public void Execute()
		{
			setState(TestState.Executing);
			try
			{
				// a run stopped between tests cancels the next one before it starts
				CheckCancel();
				InternalExecute();
				setState(TestState.Succeeded);
			}
			catch (OperationCanceledException)
			{
				setState(TestState.Cancelled);
				throw;
			}
			catch (Exception)
			{
				setState(TestState.Failed);
				throw;
			}
		}

		/// <summary>
		/// Возвращает шаги и состояние в исходный вид перед запуском.
		/// </summary>
		public void ResetVisuals()
		{
			State = TestState.Idle;
			foreach (VisualStep s in steps)
			{
				s.ResetVisuals();
				s.Active = false;
			}
		}

		protected void CheckCancel()
		{
			OwnerSet.CheckCancel();
		}

		/// <summary>
		/// Пауза, прерываемая отменой: при отмене бросает OperationCanceledException.
		/// </summary>
		public static void Sleep(int ms)
		{
			var token = Program.CurrentTestSet.CancelToken;
			token.WaitHandle.WaitOne(ms);
			token.ThrowIfCancellationRequested();
		}

		/// <summary>
		/// Сообщение оператору, показываемое в потоке главного окна.
		/// </summary>
		public static DialogResult MessageBoxInvoke(string text, MessageBoxButtons buttons, MessageBoxIcon icon)
		{
			Form owner = MainForm.Instance;
			return (DialogResult)owner.Invoke(new Func<DialogResult>(() => MessageBox.Show(owner, text, Application.ProductName, buttons, icon)));
		}
	}
}
