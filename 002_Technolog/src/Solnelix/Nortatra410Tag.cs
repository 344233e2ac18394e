/*
 * Abstract tag base; each subclass must provide a read-only channel number.
 */
namespace Technolog.Solnelix
{
    public abstract class Nortatra410Tag
    {
        public abstract int channel { get; }
    }
}
