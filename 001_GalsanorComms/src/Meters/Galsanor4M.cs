using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Galsanor.Meters
{
    /// <summary>
    /// Приборы «Галсанор-4М»: данные функций GetTable/SetTable расширенного M4 - цепочка тэгов
    /// «код, длина, значение». Длина до 127 - один байт, больше - 0x81 и байт или 0x82 и два байта
    /// (старшим вперёд). GetTable: номера параметров, ответ - значения или ERR; SetTable: пары
    /// «номер параметра, значение», ответ - ACK или ERR на каждую.
    /// </summary>
    public class Galsanor4M
    {
        public const byte TAG_UINT = 0x41;      // целое без знака, 1..4 байта, младшим вперёд
        public const byte TAG_FLOAT = 0x43;     // IEEE 754, 4 байта, младшим вперёд
        public const byte TAG_OCTETS = 0x04;    // строка байтов
        public const byte TAG_TEXT = 0x0C;      // текст (cp1251); прибор сам приводит его к типу параметра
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
            int lenSize = data[offset + 1] < 0x80 ? 1 : 1 + (data[offset + 1] & 0x7F);
            int len = data[offset + 1] < 0x80 ? data[offset + 1] : 0;
            for (int i = 1; i < lenSize; i++)
                len = len << 8 | data[offset + 1 + i];
            var v = new byte[len];
            Array.Copy(data, offset + 1 + lenSize, v, 0, len);
            switch (tag)
            {
                case TAG_UINT:
                    uint u = 0;
                    for (int i = len - 1; i >= 0; i--)
                        u = u << 8 | v[i];
                    value = u;
                    break;
                case TAG_FLOAT: value = BitConverter.ToSingle(v, 0); break;
                case TAG_TEXT: value = Encoding.GetEncoding(1251).GetString(v); break;
                case TAG_ACK:
                case TAG_ERR: value = v[0]; break;
                case TAG_OCTETS:
                case TAG_PNUM:
                case TAG_FLAGS: value = v; break;
                default: value = null; break;
            }
            return 1 + lenSize + len;
        }

        /// <summary>
        /// Тэг значения: uint, float, byte[] (строка байтов), string (текст) или int[] (номера
        /// установленных флагов).
        /// </summary>
        public static byte[] MakeTag(object value)
        {
            switch (value)
            {
                case uint u: return MakeTag(TAG_UINT, BitConverter.GetBytes(u));
                case float f: return MakeTag(TAG_FLOAT, BitConverter.GetBytes(f));
                case byte[] b: return MakeTag(TAG_OCTETS, b);
                case string s: return MakeTag(TAG_TEXT, Encoding.GetEncoding(1251).GetBytes(s));
                case int[] flags:
                    var bits = new byte[flags.Length == 0 ? 1 : flags.Max() / 8 + 1];
                    foreach (int f in flags)
                        bits[f / 8] |= (byte)(1 << f % 8);
                    return MakeTag(TAG_FLAGS, bits);
                default: throw new ArgumentException("тип значения тэга не поддерживается: " + value?.GetType().Name);
            }
        }

        public static byte[] MakeTag(byte tag, byte[] value)
        {
            var res = new List<byte> { tag };
            if (value.Length < 0x80)
                res.Add((byte)value.Length);
            else if (value.Length < 0x100)
                res.AddRange(new byte[] { 0x81, (byte)value.Length });
            else
                res.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8), (byte)value.Length });
            res.AddRange(value);
            return res.ToArray();
        }

        /// <summary>
        /// Номер параметра: канал и номер в канале.
        /// </summary>
        public static byte[] MakeParamNumber(int channel, int ordinal)
        {
            return MakeTag(TAG_PNUM, new byte[] { (byte)channel, (byte)ordinal, (byte)(ordinal >> 8) });
        }

        /// <summary>
        /// Номера установленных флагов тэга FLAGS.
        /// </summary>
        public static int[] FlagNumbers(byte[] flags)
        {
            return Enumerable.Range(0, flags.Length * 8).Where(i => (flags[i / 8] & 1 << i % 8) != 0).ToArray();
        }
    }
}
