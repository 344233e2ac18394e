/*
 * Writes a firmware binary to a device over USB. The test connects and requires a device tag to
 * report the bootloader state as 1. It then reads a zero-terminated identification string at a
 * fixed offset in the file and checks that the firmware type matches the device type. It compares
 * the firmware and device versions numerically and asks for confirmation when the file is the same
 * or older. Finally it writes the file page by page to consecutive tags and restarts the device.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

using Technolog.SPx40;

namespace Technolog.Spt940
{
    public class Flasher : Test
    {
        [Parameter(Name = "BIN файл c ПО", Editor = EditorKind.FileSelector, ExtraParams = "Двоичные файлы (*.bin) | *.bin")]
        public RelativeFilename firmwarePath;

        VSLabel stConnect;
        VSLabel stFile;
        VSProgressBar stFlash;

        SPx40TestSet ts;

        /// <summary>
        /// Page i of the file is written to tag ordinal TAG_FLASH_START + i, cast to ushort.
        /// </summary>
        const int TAG_FLASH_START = 32768;
        const int PAGE_SIZE = 2048;
        /// <summary>
        /// This is the byte offset in the file where the firmware identification string begins.
        /// </summary>
        const int VER_OFFSET = 393152;

        public Flasher(TestSet Set, String Name, String Description, String[] Args)
            : base(Set, Name, Description, Args)
        {
            stConnect = new VSLabel(this, 0, "текущая версия", ".");
            stFile = new VSLabel(this, 1, "файл с ПО", "");
            stFlash = new VSProgressBar(this, 2, "программирование");
        }

        protected override void InternalExecute()
        {
            ts = (SPx40TestSet)OwnerSet;
            stConnect.Activate("...");
            ts.ConnectUSB();
            // The device version is split on spaces: word 2 is the device type and word 3 is the
            // version. A string with fewer words throws IndexOutOfRangeException.
            string[] versionWords = ts.DeviceVersion.Split(' ');
            string devType = versionWords[2];
            string devVer = versionWords[3];
            try
            {
                uint inBootloader = Convert.ToUInt32(ts.readTag(255, 0, 8225));
                if (inBootloader != 1)
                    throw new Exception("перемычка \"Загрузчик\" не установлена");
                stConnect.Text = devType + " " + devVer;
            }
            catch (Exception e)
            {
                stConnect.Text = e.Message;
                throw;
            }

            stFile.Activate("...");
            byte[] data = File.ReadAllBytes(firmwarePath.ToString());
            // The file must extend at least 4 bytes past VER_OFFSET and must consist of whole
            // pages.
            if ((data.Length < VER_OFFSET + 4) || ((data.Length % PAGE_SIZE) != 0))
                throw new Exception("некорректный размер файла");
            int verEndOffset = VER_OFFSET;
            // The ID string starts at VER_OFFSET and ends at the first zero byte. If no zero byte
            // comes before the end of the file, firmwareIdent stays null and the file is rejected.
            while (verEndOffset < data.Length)
                if (data[verEndOffset] != 0)
                    verEndOffset++;
                else
                    break;
            string firmwareIdent = null;
            if (verEndOffset < data.Length)
                firmwareIdent = Encoding.ASCII.GetString(data, VER_OFFSET, verEndOffset - VER_OFFSET);

            if (String.IsNullOrEmpty(firmwareIdent))
                throw new Exception("некорректный или отсутствующий идентификатор загружаемого ПО");
            // The identification string is expected as "type version", separated by a space.
            string[] firmwareVerInfo = firmwareIdent.Split(' ');
            string fwType = firmwareVerInfo[0];
            if (fwType != devType)
                throw new Exception("идентификатор загружаемого ПО (" + fwType + ") не соответствует целевому прибору");
            string fwVer = firmwareVerInfo[1];
            stFile.Text = fwType + " " + fwVer;
            UInt64 fwVerValue = 0, devVerValue = 0;

            // Substring(1) drops the first character of each version string. Both versions must
            // have the same number of dot-separated parts.
            string[] fwVerParts = fwVer.Substring(1).Split('.');
            string[] devVerParts = devVer.Substring(1).Split('.');
            if (fwVerParts.Length != devVerParts.Length)
                throw new Exception("некорректный формат версии ПО");
            UInt64 multiplier = 1;
            // Parts are weighted by powers of 1000 from the last part. For example, parts 1.2.3
            // give 1×1000000 + 2×1000 + 3 = 1002003.
            for (int i = fwVerParts.Length - 1; i >= 0; i--)
            {
                fwVerValue += Convert.ToUInt64(fwVerParts[i]) * multiplier;
                devVerValue += Convert.ToUInt64(devVerParts[i]) * multiplier;
                multiplier *= 1000;
            }

            string downgrade = null;
            if (fwVerValue == devVerValue)
                downgrade = "такую же";
            else if (fwVerValue < devVerValue)
                downgrade = "более старую";
            // Only a same or older version asks for confirmation; a newer one is flashed without a
            // prompt. Cancel ends the test with ETestFailure.
            if (downgrade != null)
                if (MessageBoxInvoke("Файл ПО содержит " + downgrade + " версию ПО\nЗагрузить?", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != System.Windows.Forms.DialogResult.OK)
                    throw new ETestFailure("Попытка загрузки ПО с совпадающей или предыдущей версией отменена");

            stFlash.Activate();
            int totalPages = data.Length / PAGE_SIZE;
            byte[] pageData = new byte[PAGE_SIZE];
            // One buffer is reused for every page. Because the file length is a multiple of
            // PAGE_SIZE, copiedSize is always a full page.
            for (int i = 0; i < totalPages; i++)
            {
                int copiedSize = Math.Min(PAGE_SIZE, data.Length - i * PAGE_SIZE);
                Array.Copy(data, i * PAGE_SIZE, pageData, 0, copiedSize);
                ts.writeTag(255, 0, (ushort)(TAG_FLASH_START + i), pageData);
                stFlash.Progress = (int)(100.0 * (i + 1) / totalPages);
            }

            // The restart is issued only after every page has been written.
            ts.RestartDevice(255);
        }
    }
}
