using System.Windows.Forms;

namespace Technolog {
	// базовый класс UserControl для окон наличия и состояния "Результатов поверки/калибровки/тестирования"
	public class TechUserControl : UserControl {
	   /// <summary>
	   /// Derived controls must override this; calling the base version always throws.
	   /// </summary>
	   public virtual void ResetVisuals() { throw new System.NotImplementedException("this method should be overridden"); }
	}
}
