using Galsanor;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Win
{
}
