using System;
using System.Collections.Generic;
using System.Text;

namespace Galsanor.Comms.Protocols.SPBus
{
    /// <summary>
    /// Код функции пакета СПСеть.
    /// </summary>
    public enum SPBusFunc : byte
    {
        /// <summary>
        /// Ответ со значениями параметров: записи «значение, единица».
        /// </summary>
        ParamValues = 0x03,
        /// <summary>
        /// Чтение параметров: записи «канал, номер параметра[, индекс]».
        /// </summary>
        ReadParams = 0x1D,
        /// <summary>
        /// Запись параметров: записи «канал, номер параметра[, индекс], значение»; ответ - Ack.
        /// </summary>
        WriteParams = 0x14,
        /// <summary>
        /// Запись выполнена (ответ без записей).
        /// </summary>
        Ack = 0x7F,
        /// <summary>
        /// Отказ прибора: запись «текст ошибки».
        /// </summary>
        Error = 0x21,
        /// <summary>
        /// Идентификатор прибора: запрос без записей, ответ - запись «идентификатор».
        /// </summary>
        Ident = 0x3F,
        /// <summary>
        /// Заголовок архива: запрос - запись «номер архива», ответ - по записи «канал, номер параметра,
        /// имя» на каждое поле записей архива.
        /// </summary>
        ArchiveHeader = 0x19,
        /// <summary>
        /// Запись архива: запрос - записи «номер архива» и «время» (первая запись не раньше его),
        /// ответ - записи «время» и «поля», или ни одной, если такой записи нет.
        /// </summary>
        ArchiveRecord = 0x18
    }

    /// <summary>
    /// Запись данных пакета: поля - тексты.
    /// </summary>
    public class SPBusRecord
    {
        public readonly List<string> Fields = new List<string>();

        public SPBusRecord(params string[] fields)
        {
            Fields.AddRange(fields);
        }

        public int FieldCount
        {
            get { return Fields.Count; }
        }
    }

    /// <summary>
    /// Пакет магистрального протокола СПСеть:
    /// 10 01 DAD SAD 10 1F FUNC заголовок 10 02 данные 10 03 CRC16 (DAD и SAD может не быть).
    /// Данные - записи, каждая кончается байтом FF (0x0C), поле записи начинается байтом HT (0x09);
    /// тексты в кодировке 866. CRC16 (Protocol.CRC16, старшим байтом вперёд) - от DAD до 10 03 включительно.
    /// Байты 10 внутри пакета не удваиваются: адреса и тексты их не содержат.
    /// </summary>
    public class SPBusPacket
    {
        const byte DLE = 0x10, SOH = 0x01, US = 0x1F, STX = 0x02, ETX = 0x03, HT = 0x09, FF = 0x0C;
        static readonly Encoding text = Encoding.GetEncoding(866);

        public byte? DAD;
        public byte? SAD;
        public SPBusFunc Func;
        /// <summary>
        /// Заголовок данных: текст между кодом функции и 10 02.
        /// </summary>
        public string DataHead;
        public readonly List<SPBusRecord> Records = new List<SPBusRecord>();

        /// <summary>
        /// Позиция первой пары байтов b1 b2 среди len байтов buf с позиции start, или -1.
        /// </summary>
        public static int FindMarker(byte[] buf, int start, int len, byte b1, byte b2)
        {
            for (int i = start; i < start + len - 1; i++)
                if (buf[i] == b1 && buf[i + 1] == b2)
                    return i;
            return -1;
        }

        /// <summary>
        /// Разбирает пакет из len байтов buf с позиции start (len = 0 - до конца buf). Контрольная сумма
        /// не проверяется.
        /// </summary>
        public static SPBusPacket Parse(byte[] buf, int start, int len)
        {
            if (len <= 0)
                len = buf.Length - start;
            int soh = FindMarker(buf, start, len, DLE, SOH);
            int isi = FindMarker(buf, start, len, DLE, US);
            int stx = FindMarker(buf, start, len, DLE, STX);
            int etx = FindMarker(buf, start, len, DLE, ETX);
            if (soh < 0 || (isi - soh != 2 && isi - soh != 4) || stx < isi + 3 || etx < stx)
                throw new FormatException("нарушена структура пакета СПСеть");

            var pkt = new SPBusPacket() { Func = (SPBusFunc)buf[isi + 2] };
            if (isi - soh == 4)
            {
                pkt.DAD = buf[soh + 2];
                pkt.SAD = buf[soh + 3];
            }
            pkt.DataHead = text.GetString(buf, isi + 3, stx - isi - 3);

            SPBusRecord rec = null;
            int fieldStart = -1;
            for (int i = stx + 2; i < etx; i++)
            {
                if (buf[i] != HT && buf[i] != FF)
                    continue;
                if (fieldStart >= 0)
                    rec.Fields.Add(text.GetString(buf, fieldStart, i - fieldStart));
                if (buf[i] == HT)
                {
                    rec = rec ?? new SPBusRecord();
                    fieldStart = i + 1;
                }
                else
                {
                    if (rec != null)
                        pkt.Records.Add(rec);
                    rec = null;
                    fieldStart = -1;
                }
            }
            return pkt;
        }

        public byte[] ToBytes()
        {
            var b = new List<byte> { DLE, SOH };
            if (DAD != null)
                b.AddRange(new byte[] { DAD.Value, SAD.Value });
            b.AddRange(new byte[] { DLE, US, (byte)Func });
            b.AddRange(text.GetBytes(DataHead ?? ""));
            b.AddRange(new byte[] { DLE, STX });
            foreach (SPBusRecord r in Records)
            {
                foreach (string f in r.Fields)
                {
                    b.Add(HT);
                    b.AddRange(text.GetBytes(f));
                }
                b.Add(FF);
            }
            b.AddRange(new byte[] { DLE, ETX });
            ushort crc = 0;
            Protocol.CRC16(ref crc, b.ToArray(), 2, b.Count - 2);
            b.AddRange(new byte[] { (byte)(crc >> 8), (byte)crc });
            return b.ToArray();
        }

        /// <summary>
        /// Принимает пакет, байт за байтом из next; байты до 10 01 пропускаются.
        /// </summary>
        public static SPBusPacket Receive(Func<byte> next)
        {
            var b = new List<byte> { 0, next() };
            while (b[0] != DLE || b[1] != SOH)
            {
                b[0] = b[1];
                b[1] = next();
            }
            int stx = -1;
            do
            {
                b.Add(next());
                if (stx < 0 && b[b.Count - 2] == DLE && b[b.Count - 1] == STX)
                    stx = b.Count - 2;
            }
            while (stx < 0 || b[b.Count - 2] != DLE || b[b.Count - 1] != ETX || b.Count - stx < 4);
            ushort crc = 0;
            Protocol.CRC16(ref crc, b.ToArray(), 2, b.Count - 2);
            if ((next() != (byte)(crc >> 8)) | (next() != (byte)crc))
                throw new ECommException(ExcSeverity.Transient, CommError.None, "ошибка контрольной суммы пакета СПСеть");
            return Parse(b.ToArray(), 0, b.Count);
        }
    }
}
