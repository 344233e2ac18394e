using Galsanor.Comms;

namespace Technolog.Solnelix
{
	public class Probing : Test
	{
		VSLabel stTest;

		public Probing(TestSet Set, string Name, string Description, string[] Args) 
			: base(Set, Name, Description, Args)
		{
            // This test only creates one placeholder label at position 0.
            stTest = new VSLabel(this, 0, "todo", "...");
		}
	}
}
