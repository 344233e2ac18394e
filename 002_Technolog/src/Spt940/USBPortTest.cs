/*
 * Checks a USB link by connecting and showing the device's identification bytes as hex. It then
 * repeats a three-tag read for the configured number of iterations while updating a progress bar,
 * and disconnects in a finally block.
 */
using System;

using Technolog.Spt940;
using Technolog.SPx40;

namespace Technolog.Spt940
{
    public class USBPortTest: Test
    {
        [Parameter(Name = "количество запросов")]
        public int iterations;

        VSLabel stConnect;
        VSProgressBar stCheck;

        public USBPortTest(TestSet Set, String Name, String Description, String[] Args)
            : base(Set, Name, Description, Args)
        {
            stConnect = new VSLabel(this, 0, "запрос сеанса связи", "");
            stCheck = new VSProgressBar(this, 1, "тест интерфейса");
        }

        protected override void InternalExecute()
        {
            SPx40TestSet ts = (SPx40TestSet)OwnerSet;

            stConnect.Active = true;
            try
            {
                try
                {
                    byte[] ident = ts.ConnectUSB();
                    ts.conn.ReadTimeout = 3000;
                    stConnect.Text = "OK, ответ " + BitConverter.ToString(ident).Replace('-',' ');
                }
                catch (Exception e)
                {
                    stConnect.Text = e.Message;
                    throw;                
                }

                stCheck.Active = true;
                // If iterations is zero or negative, the loop is skipped. Progress is the
                // percentage of completed reads.
                for (int i = 0; i < iterations; i++)
                {
                    CheckCancel();
                    ts.readTags(255, new int[3], new int[] { 0x2040, 0x2041, 0x2042 });
                    stCheck.Progress = (int)((i + 1) * 100.0 / iterations);
                }
            }
            finally
            {
                // Disconnect runs even when connecting or any read throws.
                ts.Disconnect();
            }
        }
    }
}
