using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Galsanor.Comms.Connections;

namespace Galsanor.Comms.Protocols.SPBus
{
    /// <summary>
    /// Протокол СПСеть по соединению: идентификатор прибора, чтение и запись параметров по их
    /// именам, заголовки и записи архивов. Компьютер - абонент 0, прибор - абонент 1.
    /// </summary>
    public class SPBusProtocol
    {
        public const byte HostAddress = 0, DeviceAddress = 1;
        /// <summary>
        /// Параметры часов прибора: дата (дд-ММ-гг) и время (чч-мм-сс)
        /// </summary>
        public const string TAG_DATE = "020", TAG_TIME = "021";
        /// <summary>
        /// Формат времени записей архивов: дата и время, как в TAG_DATE и TAG_TIME
        /// </summary>
        public const string RecordTimeFormat = "dd-MM-yy HH-mm-ss";

        private readonly Connection conn;
        private readonly byte[] rxBuf = new byte[512];
        private int rxPos, rxLen;

        public SPBusProtocol(Connection conn)
        {
            this.conn = conn;
        }

        /// <summary>
        /// Разбирает имя параметра: номер, буква канала (т - трубопровод, п - потребитель) и номер
        /// канала, или н и индекс: "160т01" - канал 1, номер 160; "360п1" - канал 1, номер 360;
        /// "026н01" - общий канал 0, номер 26, индекс 1; "020" - канал 0, номер 20, без индекса (-1).
        /// </summary>
        public static void SplitTagName(string tag, out int channel, out int ordinal, out int index)
        {
            Match m = Regex.Match(tag, "^([0-9]+)(?:([тпн])([0-9]+))?$");
            if (!m.Success) throw new ArgumentException("недопустимое имя параметра: " + tag);
            ordinal = int.Parse(m.Groups[1].Value);
            channel = 0;
            index = -1;
            if (m.Groups[2].Value == "н") index = int.Parse(m.Groups[3].Value);
            else if (m.Groups[2].Success) channel = int.Parse(m.Groups[3].Value);
        }

        /// <summary>
        /// Поля адреса параметра в записях запросов: канал, номер[, индекс].
        /// </summary>
        private static string[] TagAddress(string tag)
        {
            int ch, ord, idx;
            SplitTagName(tag, out ch, out ord, out idx);
            return idx < 0 ? new[] { ch.ToString(), ord.ToString() } : new[] { ch.ToString(), ord.ToString(), idx.ToString() };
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
        /// Отправляет запрос и ждёт ответ прибора; отказ прибора - исключение с его текстом.
        /// </summary>
        private SPBusPacket request(SPBusFunc func, params SPBusRecord[] records)
        {
            var rq = new SPBusPacket() { DAD = DeviceAddress, SAD = HostAddress, Func = func };
            rq.Records.AddRange(records);
            conn.PurgeComms(PurgeFlags.Receiving);
            rxPos = rxLen = 0;
            byte[] b = rq.ToBytes();
            conn.Write(b, 0, b.Length);
            while (true)
            {
                SPBusPacket rsp = SPBusPacket.Receive(next);
                if (rsp.DAD != HostAddress || rsp.SAD != DeviceAddress) continue;
                if (rsp.Func == SPBusFunc.Error)
                    throw new ECommException(ExcSeverity.Hard, CommError.None, "отказ прибора: " + rsp.Records[0].Fields[0]);
                return rsp;
            }
        }

        private static ECommException badAnswer()
        {
            return new ECommException(ExcSeverity.Suspicious, CommError.None, "некорректный ответ прибора");
        }

        public string ReadIdent()
        {
            SPBusPacket rsp = request(SPBusFunc.Ident);
            if (rsp.Func != SPBusFunc.Ident || rsp.Records.Count != 1) throw badAnswer();
            return rsp.Records[0].Fields[0];
        }

        /// <summary>
        /// Читает значения параметров, по одному тексту на имя, в том же порядке; параметр, которого
        /// у прибора нет, прибор возвращает текстом "ERROR".
        /// </summary>
        public string[] ReadParams(string[] tags)
        {
            SPBusPacket rsp = request(SPBusFunc.ReadParams, tags.Select(t => new SPBusRecord(TagAddress(t))).ToArray());
            if (rsp.Func != SPBusFunc.ParamValues || rsp.Records.Count != tags.Length) throw badAnswer();
            return rsp.Records.Select(r => r.Fields[0]).ToArray();
        }

        public void WriteParam(string tag, string value)
        {
            if (request(SPBusFunc.WriteParams, new SPBusRecord(TagAddress(tag).Concat(new[] { value }).ToArray())).Func != SPBusFunc.Ack)
                throw badAnswer();
        }

        public DateTime GetDeviceTime()
        {
            string[] dt = ReadParams(new[] { TAG_DATE, TAG_TIME });
            return DateTime.ParseExact(dt[0] + " " + dt[1], RecordTimeFormat, CultureInfo.InvariantCulture);
        }

        public void SetDeviceTime(DateTime time)
        {
            string[] dt = time.ToString(RecordTimeFormat, CultureInfo.InvariantCulture).Split(' ');
            WriteParam(TAG_DATE, dt[0]);
            WriteParam(TAG_TIME, dt[1]);
        }

        public ArchiveDescriptorElement[] ReadArchiveHeader(int archive)
        {
            SPBusPacket rsp = request(SPBusFunc.ArchiveHeader, new SPBusRecord(archive.ToString()));
            if (rsp.Func != SPBusFunc.ArchiveHeader) throw badAnswer();
            return rsp.Records.Select(r => new ArchiveDescriptorElement() { channel = int.Parse(r.Fields[0]), ordinal = int.Parse(r.Fields[1]), name = r.Fields[2] }).ToArray();
        }

        /// <summary>
        /// Читает первую запись архива не раньше from; time - её время.
        /// </summary>
        public string[] ReadArchiveRecord(int archive, DateTime from, out DateTime time)
        {
            SPBusPacket rsp = request(SPBusFunc.ArchiveRecord, new SPBusRecord(archive.ToString()), new SPBusRecord(from.ToString(RecordTimeFormat, CultureInfo.InvariantCulture)));
            if (rsp.Func != SPBusFunc.ArchiveRecord) throw badAnswer();
            if (rsp.Records.Count == 0) throw new ECommException(ExcSeverity.Hard, CommError.None, String.Format("в архиве {0} нет записей с {1}", archive, from));
            time = DateTime.ParseExact(rsp.Records[0].Fields[0], RecordTimeFormat, CultureInfo.InvariantCulture);
            return rsp.Records[1].Fields.ToArray();
        }
    }

    /// <summary>
    /// Описание поля записей архива: параметр, значение которого в нём хранится.
    /// </summary>
    public class ArchiveDescriptorElement
    {
        public int channel;
        public int ordinal;
        public string name;
    }
}
