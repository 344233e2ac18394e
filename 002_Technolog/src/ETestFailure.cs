using System;

namespace Technolog
{
	/// <summary>
	/// Исключительная ситуация, связанная с ошибкой тестиования цепи
	/// </summary>
	public class ETestFailure : Exception
	{
		public ETestFailure() : base() {}
		public ETestFailure(string Message) : base(Message) {}
	}
}
