using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;

namespace Technolog.SPx40
{
	/// <summary>
	/// Набор тестов приборов семейства SPx40 (СПТ940, СПГ740)
	/// </summary>
	public abstract class SPx40TestSet : M4TestSet
	{
		protected SPx40TestSet(string profileFilename, Meter meter, BaudRate defaultBaud) : base(profileFilename, meter, defaultBaud)
		{
		}
	}
}
