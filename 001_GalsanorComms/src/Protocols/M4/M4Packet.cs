namespace Galsanor.Comms.Protocols.M4
{
    /// <summary>
    /// Пакет M4. Старый формат: 10 NT FUNC данные CS8 16 (CS8 - Galsanor4.Checksum8 от NT до конца данных).
    /// Расширенный: 10 NT 90 ID ATTR LEN_LO LEN_HI FUNC данные CRC16, где LEN - длина FUNC и данных,
    /// а CRC16 (Protocol.CRC16, старшим байтом вперёд) - от NT до конца данных.
    /// </summary>
    public class M4Packet
    {
        /// <summary>
        /// Сетевой номер прибора.
        /// </summary>
        public byte NT;
        public M4Opcode FunctionCode;
        public bool Extended;
        /// <summary>
        /// Номер пакета расширенного формата.
        /// </summary>
        public byte ID;
        public byte Attributes;
        public byte[] Data;
    }
}
