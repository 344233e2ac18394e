namespace Galsanor.Comms.Protocols.M4
{
    /// <summary>
    /// Протокол M4.
    /// </summary>
    public class M4Protocol
    {
        /// <summary>
        /// Длина данных ответа старого формата на функцию; null - не известна заранее.
        /// </summary>
        public static int? GetLegacyResponseDataLen(M4Opcode func)
        {
            switch (func)
            {
                case M4Opcode.Handshake: return 3;
                default: return null;
            }
        }
    }
}
