using System;
using System.Collections.Generic;
using Galsanor.Meters;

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

        public byte[] ToBytes()
        {
            var body = new List<byte> { NT };
            if (Extended)
                body.AddRange(new byte[] { (byte)M4Opcode.VendorSpecific, ID, Attributes, (byte)(Data.Length + 1), (byte)((Data.Length + 1) >> 8) });
            body.Add((byte)FunctionCode);
            body.AddRange(Data);
            byte[] b = body.ToArray();
            var res = new List<byte> { 0x10 };
            res.AddRange(b);
            if (Extended)
            {
                ushort crc = 0;
                Protocol.CRC16(ref crc, b, 0, b.Length);
                res.AddRange(new byte[] { (byte)(crc >> 8), (byte)crc });
            }
            else
                res.AddRange(new byte[] { Galsanor4.Checksum8(b, 0, b.Length), 0x16 });
            return res.ToArray();
        }

        /// <summary>
        /// Принимает пакет, байт за байтом из next; байты до начального 0x10 пропускаются.
        /// legacyDataLen - длина данных пакета старого формата по коду функции.
        /// </summary>
        public static M4Packet Receive(Func<byte> next, Func<M4Opcode, int> legacyDataLen)
        {
            while (next() != 0x10) { }
            var body = new List<byte> { next(), next() };
            var p = new M4Packet() { NT = body[0], FunctionCode = (M4Opcode)body[1], Extended = body[1] == (byte)M4Opcode.VendorSpecific };
            int n;
            if (p.Extended)
            {
                for (int i = 0; i < 5; i++) body.Add(next());
                p.ID = body[2];
                p.Attributes = body[3];
                p.FunctionCode = (M4Opcode)body[6];
                n = body[4] + (body[5] << 8) - 1;
            }
            else
                n = legacyDataLen(p.FunctionCode);
            for (int i = 0; i < n; i++) body.Add(next());
            byte[] b = body.ToArray();
            p.Data = new byte[n];
            Array.Copy(b, b.Length - n, p.Data, 0, n);
            bool ok;
            if (p.Extended)
            {
                ushort crc = 0;
                Protocol.CRC16(ref crc, b, 0, b.Length);
                ok = next() == (byte)(crc >> 8) & next() == (byte)crc;
            }
            else
                ok = next() == Galsanor4.Checksum8(b, 0, b.Length) & next() == 0x16;
            if (!ok) throw new ECommException(ExcSeverity.Transient, CommError.None, "ошибка контрольной суммы пакета M4");
            return p;
        }
    }
}
