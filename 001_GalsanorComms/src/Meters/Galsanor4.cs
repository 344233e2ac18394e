namespace Galsanor.Meters
{
    /// <summary>
    /// Приборы семейства «Галсанор-4» (протокол M4).
    /// </summary>
    public class Galsanor4
    {
        /// <summary>
        /// Контрольная сумма CS8 пакета M4 старого формата: инверсия младшего байта суммы байтов.
        /// </summary>
        public static byte Checksum8(byte[] buf, int start, int len)
        {
            int sum = 0;
            for (int i = start; i < start + len; i++)
                sum += buf[i];
            return (byte)~sum;
        }
    }
}
