/*
 * Flashes firmware through a serial loader port. It waits for the loader to send an identification
 * that starts with 'L' and ends with ACK, and checks it. It then reads an Intel HEX file and
 * checks the firmware ident and checksum. Finally it sends each HEX record as a binary packet and
 * waits for ACK after each one. While the file is being checked, a 250 ms timer writes 0xFF on the
 * shared port field, which is set only inside InternalExecute.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Timers;
using System.Windows.Forms;
using Technolog.M4T;

namespace Technolog.Solnelix
{
	public class Flasher : Test
	{
        [Parameter(Name = "HEX файл c ПО", Editor = EditorKind.FileSelector,
            ExtraParams = "файлы Intel HEX (*.hex) | *.hex")]
		public RelativeFilename firmwarePath;

        [Result(Name = "Идентификатор загруженного ПО")]
        public string LoadedFirmwareId;

		private VSLabel stLoader;
		private VSLabel stFile;
		private VSLabel stIdent;
		private VSLabel stErase;
		private VSProgressBar stFlash;

        private System.Timers.Timer KeepaliveTimer;
        private const byte LOADER_ACK = 0x06;
	    private const byte LOADER_NACK = 0x15;
	    /// <summary>
	    /// Grows by one for each NACK that leads to a resend; it is not reset in this class.
	    /// </summary>
	    private int NackCounter;

		public Flasher(TestSet Set, string Name, string Description, string[] Args)
			: base(Set, Name, Description, Args)
		{
			stLoader = new VSLabel(this, 0, "инициализация загрузчика", ".");
			stFile = new VSLabel(this, 1, "файл с ПО", "");
			stIdent = new VSLabel(this, 2, "идентификатор ПО", "");
            stErase = new VSLabel(this, 3, "стирание FLASH памяти", "");
			stFlash = new VSProgressBar(this, 4, "программирование FLASH памяти");
            
            KeepaliveTimer = new System.Timers.Timer(250);
            KeepaliveTimer.Elapsed += KeepaliveTimer_Elapsed;
		}

	    void KeepaliveTimer_Elapsed(object sender, ElapsedEventArgs e)
	    {
            byte[] buf = {0xFF};
            // port is null outside InternalExecute, so a late tick writes nothing; nor does one
            // that comes after the timer was stopped under the same lock.
            lock (KeepaliveTimer)
                if (KeepaliveTimer.Enabled)
                    port?.Write(buf, 0, 1);
	    }

	    /// <summary>
	    /// Copies len bytes from offset into a string, turning each byte outside 0x20..0x7F into a
	    /// space; for example {0x4C, 0x01, 0x31} gives "L 1".
	    /// </summary>
	    private string getReadableString(byte[] buf, int offset, int len)
	    {
	        string res = "";
	        for (int i = 0; i < len; i++)
	        {// printable ASCII only
	            int index = offset + i;
	            if ((buf[index] >= 0x20) && (buf[index] < 0x80))
	                res += ((char)buf[index]).ToString();
	            else
	            {
	                res += " ";
	            }
	        }
	        return res;
	    }

        M4TestSet ts;
	    private SerialPort port;

	    protected override void InternalExecute()
	    {
            ts = OwnerSet as M4TestSet;
	        byte[] buffer = new byte[128];
	        int received = 0;
	        // Keeps the timer quiet while the loader ident is read, so no 0xFF byte mixes with it.
	        KeepaliveTimer.Enabled = false;
            port = ts.GetLoaderPort();
            port.Open();

	        try
		    {
		        stLoader.Active = true;
                stLoader.Text = "...";
                Sleep(100);
	            // After 'L' lands in buffer[0], each later byte goes to buffer[received] and
	            // received grows until ACK arrives. The ident is then buffer[0..received-1],
	            // without the ACK.
	            bool waitForL = false;
                while (true)
                {
                    CheckCancel();
                    try
                    {
                        port.Read(buffer, received, 1);
                        if (!waitForL)
                        {
                            if (buffer[0] == (byte) 'L')
                            {
                                received = 1;
                                waitForL = true;
                                continue;
                            }
                        }
                        else
                        {
                            if (buffer[received] == LOADER_ACK)
                                break;
                            received++;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

	            string loaderIdent = getReadableString(buffer, 0, received);
	            stLoader.Text = loaderIdent;
	            string[] loaderIdentArr = loaderIdent.Split('-');
                // Only the part before the first '-' is checked, and it must start with "L10." or
                // "L99.".
                if (!loaderIdentArr[0].StartsWith("L10.") && !loaderIdentArr[0].StartsWith("L99."))
                    throw new Exception("неподдерживаемый идентификатор загрузчика");

			    // The keepalive runs only while the file is parsed and checked, which may include
			    // waiting on the checksum dialog.
			    KeepaliveTimer.Enabled = true;
			    stFile.Active = true;
			    string f = firmwarePath.ToString();
			    stFile.Text = f;
			    bool okFirmware = true;

			    List<string> intelHex = new List<string>();
			    intelHex.AddRange(File.ReadAllLines(f));

				try
				{
				    for (int i = 0; i < intelHex.Count; i++)
				    {
				        // Blank lines are removed so that intelHex[0] is the first real record and
				        // every later index is a record to send.
				        if (string.IsNullOrWhiteSpace(intelHex[i]))
				        {
				            intelHex.RemoveAt(i);
				            i--;
				        }
				    }

                    stIdent.Active = true;
                    HexMemoryStream prog = new HexMemoryStream();
				    prog.LoadFromFile(f, 0x1D000000, 0x1D07FFFF);
                    byte[] ProgramData = prog.ToArray();

                    HexMemoryStream id = new HexMemoryStream();
				    id.LoadFromFile(f, 0x1FC01000, 0x1FC01FFF);
                    byte[] IdData = id.ToArray();

					// Takes 12 bytes at offset 0x7FFE0 of the program image; their first three
					// characters must be "F10", in any case.
					string firmwareIdent = getReadableString(ProgramData, 0x7FFE0, 12);
                    stIdent.Text = firmwareIdent;
                    if (firmwareIdent.Substring(0, 3).ToUpper() != "F10")
						throw new Exception("недопустимый идентификатор загружаемого ПО: " + firmwareIdent);

					// The checksum sums every program byte except the last four, plus every
					// ID-region byte, starting from this seed. The total is negated in two's
					// complement: a total of 5 gives ~5+1 = 0xFFFFFFFB.
					uint chksum = 0x1FDA41;
					for (int i = 0; i < ProgramData.Length - 4; i++)
						chksum += ProgramData[i];
                    for (int i = 0; i < IdData.Length; i++)
                        chksum += IdData[i];
                    chksum= ~chksum + 1;
                    // The stored value is the last four program bytes, read with BitConverter.
                    uint storedChksum = BitConverter.ToUInt32(ProgramData, ProgramData.Length - 4);
                    if (chksum != storedChksum)
					{
						if (Test.MessageBoxInvoke("Ошибка контрольной суммы загружаемого ПО\r\nВсе равно загрузить?", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes)
							okFirmware = false;
					}
				}
				finally
				{
					// The keepalive must stop before packets go out so no 0xFF byte lands inside a
					// packet; the lock waits out a tick that is writing.
					lock (KeepaliveTimer)
						KeepaliveTimer.Enabled = false;
				}

				if (!okFirmware)
					throw new ETestFailure("Ошибка контрольной суммы загружаемого ПО");

				stErase.Active = true;
				stErase.Text = "...";
				// The first record gets a 20 s read timeout; the wait for its reply is labelled as
				// the erase step.
				port.ReadTimeout = 20000;
				string s = intelHex[0]; //строка начальной записи
				byte[] packet = PreparePacket(s);
				// A NACK on the first or second try resends the record; a NACK on the third try
				// fails. Any other reply byte fails at once.
				for (int i = 0; i < 3; i++)
				{
					CheckCancel();
					port.Write(packet, 0, packet.Length);
					port.Read(buffer, 0, 1);
					if (buffer[0] == LOADER_ACK)
						break;
					if (buffer[0] == LOADER_NACK)
					{
						if (i < 2)
							NackCounter++;
						else
							throw new ETestFailure("Ошибка записи");
					}
					else
						throw new ETestFailure("ответ прибора 0x" + String.Format("{0:X2}", buffer[0]));
				}

				stErase.Text = "OK";
				stFlash.Active = true;
				// Every later record gets a 3 s timeout for its ACK.
				port.ReadTimeout = 3000;
                for (int i = 1; i < intelHex.Count; i++)
				{
					CheckCancel();
                    // With 10 records, i=1 shows 20% and i=9 shows 100%.
                    stFlash.Progress = (int)(100 * (i + 1) / (double)intelHex.Count);
                    s = intelHex[i];
					packet = PreparePacket(s);

				    int ack = 0;
                    // Resends only on NACK, up to three times; any other byte ends the loop, and
                    // the check below accepts only ACK.
                    for (int a = 0; a < 3; a++)
                    {
                        port.Write(packet, 0, packet.Length);
                        ack = port.ReadByte();
                        if (ack == LOADER_NACK)
                        {
                            NackCounter++;
                            continue;
                        }
                        break;
                    }

					if (ack != LOADER_ACK)
						throw new ETestFailure("нет подтверждения программирования FLASH");
				}

                Sleep(3000);
				Test.MessageBoxInvoke("Программирование завершено", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			finally
			{
				// Runs even on failure, so the timer stops and port is null again before a later
				// tick.
				KeepaliveTimer.Enabled = false;
                port.Close();
			    port = null;
            }
		}

		/// <summary>
		/// Builds ':' followed by each pair of hex digits after the first character; ":0201"
		/// (length 5) gives ':', 0x02, 0x01. An odd trailing digit is dropped.
		/// </summary>
		private byte[] PreparePacket(string HexLine)
		{
			var packet = new List<byte>();
			packet.Add((byte)':');
			for (int i = 0; i < (HexLine.Length - 1) / 2; i++)
			{
				packet.Add(byte.Parse(HexLine.Substring(1 + i * 2, 2), System.Globalization.NumberStyles.HexNumber));
			}
			return packet.ToArray();
		}
	}
}
