using System.Windows.Forms;

namespace Technolog
{
	/// <summary>
	/// Визуальный шаг теста: элемент, показываемый главным окном под заголовком Caption. Шаги
	/// теста упорядочены по Index.
	/// </summary>
	public abstract class VisualStep
	{
		private bool active;

		public Test OwnerTest { get; private set; }
		public int Index { get; private set; }
		public string Caption { get; private set; }

		protected VisualStep(Test Owner, int Index, string Caption)
		{
			OwnerTest = Owner;
			this.Index = Index;
			this.Caption = Caption;
			Owner.AddStep(this);
		}

		/// <summary>
		/// Активный шаг выделяется в главном окне
		/// </summary>
		public bool Active
		{
			get { return active; }
			set
			{
				active = value;
				OwnerTest.OwnerSet.OnStepActive?.Invoke(OwnerTest, this, value);
			}
		}

		public void Activate()
		{
			Active = true;
		}

		public abstract Control Control { get; }

		public abstract void ResetVisuals();
	}

	/// <summary>
	/// Индексы шагов типового теста
	/// </summary>
	public static class VSItem
	{
		public const int STATE_INITIALIZING = 0;
		public const int STATE_SEQUENTIAL_1 = 1;
		public const int STATE_SEQUENTIAL_2 = 2;
	}
}
