using System;
using System.Linq;
using Galsanor.Comms.Connections;
using Galsanor.Comms.Protocols.M4;
using Galsanor.Meters;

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
        /// Типы приборов М4 в ответе на запрос сеанса (первые два байта)
        /// </summary>
        static readonly Tuple<Meter, byte[]>[] m4Idents =
        {
            Tuple.Create(Meter.SOLNELIX, new byte[] { 0x10, 0x04 }),
            Tuple.Create(Meter.SPT940, new byte[] { 0x40, 0x09 }),
            Tuple.Create(Meter.SPG740, new byte[] { 0x40, 0x07 }),
            Tuple.Create(Meter.SPT944, new byte[] { 0x46, 0x0A }),
            Tuple.Create(Meter.SPE543, new byte[] { 0x43, 0x05 }),
            Tuple.Create(Meter.APS81, new byte[] { 0x81, 0x00 })
        };

        /// <summary>
        /// Опознаёт единственный прибор, подключённый к соединению напрямую: запрос сеанса по
        /// протоколу М4 (m4) на адрес 0xFF на скорости br (Undefined - на текущей), ожидание ответа
        /// timeoutMs. Опрос по СПСеть (spbus) и перебор скоростей (allBauds) здесь не выполняются;
        /// progress и cancel не используются. rsp - ответ прибора с rspStart; прибор не опознан -
        /// Meter.Undefined и причина в err.
        /// </summary>
        public static Meter AutodetectSPT(Connection conn, BaudRate br, int timeoutMs, bool m4, bool spbus, bool allBauds,
            object progress, object cancel, out byte[] rsp, out int rspStart, out string err)
        {
            rsp = null;
            rspStart = 0;
            err = m4 ? null : "поиск поддерживается только по протоколу М4";
            if (!m4) return Meter.Undefined;
            if (br != BaudRate.Undefined && conn is SerialConnection)
                ((SerialConnection)conn).BaudRate = br;
            int timeout = conn.ReadTimeout;
            conn.ReadTimeout = timeoutMs;
            try
            {
                rsp = new M4Protocol(conn).Handshake(0xFF);
            }
            catch (ECommException ex)
            {
                err = ex.Message;
                return Meter.Undefined;
            }
            finally
            {
                conn.ReadTimeout = timeout;
            }
            byte[] ident = rsp;
            var known = m4Idents.FirstOrDefault(m => ident.Take(m.Item2.Length).SequenceEqual(m.Item2));
            if (known != null) return known.Item1;
            err = "неизвестный тип прибора " + BitConverter.ToString(rsp);
            return Meter.Undefined;
        }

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
