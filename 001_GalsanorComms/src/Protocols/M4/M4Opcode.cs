namespace Galsanor.Comms.Protocols.M4
{
    /// <summary>
    /// Код функции пакета M4.
    /// </summary>
    public enum M4Opcode : byte
    {
        /// <summary>
        /// Начало сеанса (старый формат): ответ - 3 байта, тип прибора.
        /// </summary>
        Handshake = 0x3F,
        /// <summary>
        /// Чтение архивной записи (расширенный формат): номер параметра (канал, вид архива) и время
        /// записи (строка байтов: год - 2000, месяц, день, час, минута, секунда); ответ - время
        /// записи и её значения, или ERR 1, если записи нет.
        /// </summary>
        ReadArchive = 0x61,
        /// <summary>
        /// Чтение тэгов (расширенный формат).
        /// </summary>
        GetTable = 0x72,
        /// <summary>
        /// Запись тэгов (расширенный формат).
        /// </summary>
        SetTable = 0x7F,
        /// <summary>
        /// Признак расширенного пакета: 10 NT 90 ID ATTR LEN_LO LEN_HI FUNC данные CRC16.
        /// </summary>
        VendorSpecific = 0x90
    }
}
