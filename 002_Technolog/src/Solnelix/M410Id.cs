/*
 * Settable device identity: type code, serial number and nt.
 */
namespace Technolog.Solnelix
{
    public class M410Id
    {
        public ushort devType { get; set; }

        public int serialNo { get; set; }

        public byte nt { get; set; }
    }
}
