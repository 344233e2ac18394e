namespace Galsanor.Comms.Protocols
{
    public enum BusProtocolType
    {
        SPBus,
        Galsanor4
    }

    /// <summary>
    /// Общее для протоколов приборов.
    /// </summary>
    public static class Protocol
    {
        /// <summary>
        /// Продолжает CRC16 (CCITT: полином 0x1021, старший бит первым, начальное значение 0)
        /// на len байтах buf с позиции start. В пакетах M4 и СПСеть CRC передаётся старшим байтом вперёд.
        /// </summary>
        public static void CRC16(ref ushort crc, byte[] buf, int start, int len)
        {
            for (int i = start; i < start + len; i++)
            {
                crc ^= (ushort)(buf[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 0x8000) != 0 ? (ushort)(crc << 1 ^ 0x1021) : (ushort)(crc << 1);
            }
        }
    }
}
