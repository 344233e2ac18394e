/*
 * Adds a single status label to this test and defines no execution logic of its own.
 */
using Galsanor.Comms;

namespace Technolog.Solnelix
{
	public class Probing : Test
	{
		VSLabel stTest;

		public Probing(TestSet Set, string Name, string Description, string[] Args) 
			: base(Set, Name, Description, Args)
		{
            stTest = new VSLabel(this, 0, "todo", "...");
		}
	}
}
