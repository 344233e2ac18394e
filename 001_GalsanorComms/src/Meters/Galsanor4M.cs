using System;

namespace Galsanor.Meters
{
    /// <summary>
    /// Приборы «Галсанор-4М»: данные функций GetTable/SetTable расширенного M4 - цепочка тэгов
    /// «код, длина, значение» (длина - 1 байт).
    /// </summary>
    public class Galsanor4M
    {
        public const byte TAG_UINT = 0x41;      // целое без знака, 1..4 байта, младшим вперёд
        public const byte TAG_FLOAT = 0x43;     // IEEE 754, 4 байта, младшим вперёд
        public const byte TAG_OCTETS = 0x04;    // строка байтов
        public const byte TAG_ACK = 0x46;       // подтверждение: 1 байт
        public const byte TAG_PNUM = 0x4A;      // номер параметра: канал, номер (2 байта, младшим вперёд)
        public const byte TAG_FLAGS = 0x4B;     // флаги: байты
        public const byte TAG_ERR = 0x55;       // ошибка: 1 байт, код

        /// <summary>
        /// Разбирает тэг с позиции offset и возвращает его полную длину. value - uint, float, byte
        /// (ACK и ERR), массив байтов (строка байтов, номер параметра, флаги) или null для неизвестного тэга.
        /// </summary>
        public static int ParseTag(byte[] data, int offset, out object value)
        {
            byte tag = data[offset];
            int len = data[offset + 1];
            var v = new byte[len];
            Array.Copy(data, offset + 2, v, 0, len);
            switch (tag)
            {
                case TAG_UINT:
                    uint u = 0;
                    for (int i = len - 1; i >= 0; i--)
                        u = u << 8 | v[i];
                    value = u;
                    break;
                case TAG_FLOAT: value = BitConverter.ToSingle(v, 0); break;
                case TAG_ACK:
                case TAG_ERR: value = v[0]; break;
                case TAG_OCTETS:
                case TAG_PNUM:
                case TAG_FLAGS: value = v; break;
                default: value = null; break;
            }
            return 2 + len;
        }
    }
}
