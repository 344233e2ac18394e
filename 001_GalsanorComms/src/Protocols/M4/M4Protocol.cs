using System;
using System.Collections.Generic;
using System.Linq;
using Galsanor.Comms.Connections;
using Galsanor.Meters;

namespace Galsanor.Comms.Protocols.M4
{
    /// <summary>
    /// Протокол M4: сеанс связи (старый формат) и чтение/запись тэгов прибора (расширенный) по соединению.
    /// </summary>
    public class M4Protocol
    {
        private readonly Connection conn;
        private readonly byte[] rxBuf = new byte[512];
        private int rxPos, rxLen;
        private byte packetId;

        public M4Protocol(Connection conn)
        {
            this.conn = conn;
        }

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

        private byte next()
        {
            if (rxPos == rxLen)
            {
                rxLen = conn.Read(rxBuf, 0, rxBuf.Length);
                rxPos = 0;
            }
            return rxBuf[rxPos++];
        }

        /// <summary>
        /// Отправляет запрос и ждёт ответ на него (того же прибора, функции и номера пакета).
        /// </summary>
        private M4Packet request(M4Packet rq)
        {
            conn.PurgeComms(PurgeFlags.Receiving);
            rxPos = rxLen = 0;
            byte[] b = rq.ToBytes();
            conn.Write(b, 0, b.Length);
            while (true)
            {
                M4Packet rsp = M4Packet.Receive(next, f => GetLegacyResponseDataLen(f) ?? 0);
                if (rsp.FunctionCode == rq.FunctionCode && rsp.ID == rq.ID && (rq.NT == 0xFF || rsp.NT == rq.NT))
                    return rsp;
            }
        }

        /// <summary>
        /// Запрос сеанса связи; ответ - идентификатор прибора (3 байта).
        /// </summary>
        public byte[] Handshake(byte nt)
        {
            return request(new M4Packet() { NT = nt, FunctionCode = M4Opcode.Handshake, Data = new byte[0] }).Data;
        }

        private List<object> tableRequest(byte nt, M4Opcode func, IEnumerable<byte> data)
        {
            M4Packet rsp = request(new M4Packet() { NT = nt, FunctionCode = func, Extended = true, ID = ++packetId, Data = data.ToArray() });
            var values = new List<object>();
            for (int k = 0; k < rsp.Data.Length; )
            {
                object v;
                byte tag = rsp.Data[k];
                k += Galsanor4M.ParseTag(rsp.Data, k, out v);
                if (tag == Galsanor4M.TAG_ERR) v = new M4TagException((byte)v);
                else if (tag == Galsanor4M.TAG_FLAGS) v = Galsanor4M.FlagNumbers((byte[])v);
                values.Add(v);
            }
            return values;
        }

        /// <summary>
        /// Читает значения параметров (channels[i], ordinals[i]); параметр с ошибкой - исключение.
        /// </summary>
        public object[] ReadTags(byte nt, int[] channels, int[] ordinals)
        {
            var values = tableRequest(nt, M4Opcode.GetTable, channels.SelectMany((ch, i) => Galsanor4M.MakeParamNumber(ch, ordinals[i])));
            if (values.Count != channels.Length) throw new ECommException(ExcSeverity.Suspicious, CommError.None, "некорректный ответ прибора на чтение параметров");
            foreach (object v in values)
                if (v is M4TagException) throw (M4TagException)v;
            return values.ToArray();
        }

        /// <summary>
        /// Архивная запись канала channel за время time; null, если её нет.
        /// </summary>
        public M4ArchiveRecord ReadArchiveRecord(byte nt, int channel, M4ArchiveId id, DateTime time)
        {
            var values = tableRequest(nt, M4Opcode.ReadArchive, Galsanor4M.MakeParamNumber(channel, (int)id).Concat(Galsanor4M.MakeTag(M4ArchiveRecord.TimeBytes(time))));
            if (values.Count == 1 && values[0] is M4TagException && ((M4TagException)values[0]).Code == 1) return null;
            if (values.Count == 0 || !(values[0] is byte[])) throw new ECommException(ExcSeverity.Suspicious, CommError.None, "некорректный ответ прибора на чтение архива");
            byte[] t = (byte[])values[0];
            return new M4ArchiveRecord() { time = new DateTime(2000 + t[0], t[1], t[2], t[3], t[4], t[5]), values = values.Skip(1).ToArray() };
        }

        /// <summary>
        /// Записывает значения параметров; значение null не пишется. Возвращает ошибку записи
        /// каждого параметра (null - записан).
        /// </summary>
        public Exception[] WriteTags(byte nt, TagWriteData[] tags)
        {
            var written = tags.Where(t => t.value != null).ToArray();
            var result = new Exception[tags.Length];
            if (written.Length == 0) return result;
            var acks = tableRequest(nt, M4Opcode.SetTable, written.SelectMany(t => Galsanor4M.MakeParamNumber(t.channel, t.ordinal).Concat(Galsanor4M.MakeTag(t.value))));
            if (acks.Count != written.Length) throw new ECommException(ExcSeverity.Suspicious, CommError.None, "некорректный ответ прибора на запись параметров");
            for (int i = 0, k = 0; i < tags.Length; i++)
                if (tags[i].value != null)
                    result[i] = acks[k++] as Exception;
            return result;
        }
    }

    public enum M4ArchiveId
    {
        Hour = 0,
        Day = 1,
        Month = 2
    }

    /// <summary>
    /// Архивная запись: время и значения
    /// </summary>
    public class M4ArchiveRecord
    {
        public DateTime time;
        public object[] values;

        /// <summary>
        /// Время записи в запросе и ответе: год - 2000, месяц, день, час, минута, секунда
        /// </summary>
        public static byte[] TimeBytes(DateTime t)
        {
            return new byte[] { (byte)(t.Year - 2000), (byte)t.Month, (byte)t.Day, (byte)t.Hour, (byte)t.Minute, (byte)t.Second };
        }
    }

    /// <summary>
    /// Ошибка прибора по параметру (тэг ERR ответа).
    /// </summary>
    public class M4TagException : Exception
    {
        public readonly byte Code;

        public M4TagException(byte code) : base(code == 1 ? "параметр отсутствует" : code == 2 ? "недопустимое значение параметра" : "ошибка параметра " + code)
        {
            Code = code;
        }
    }

    /// <summary>
    /// Записываемое значение параметра: string (прибор сам приводит его к типу параметра), uint,
    /// float или byte[]; null - не записывать.
    /// </summary>
    public class TagWriteData
    {
        public byte channel;
        public int ordinal;
        public object value;
    }
}
