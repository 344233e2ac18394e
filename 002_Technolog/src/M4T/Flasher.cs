/*
 * Flashes firmware from an Intel HEX file to a device over the loader serial port. InternalExecute
 * waits for a loader banner that starts with 'L' and ends with ACK, and accepts only versions
 * starting "L99.". It then reads the file and checks the firmware identifier and a byte-sum
 * checksum while a 250 ms timer writes 0xFF keepalive bytes. The timer is stopped before any
 * packet goes out. The first HEX line is sent under the erase stage, then every later line is sent
 * with retries. The timer handler shares the port field, so both are guarded by locking the timer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using Galsanor.Comms;

namespace Technolog.M4T
{
	public class Flasher : Test
	{
		/// <summary>
		/// Resolved with RelativeFilename.InterpretRelativePath; the file is read both as text
		/// lines and through HexMemoryStream.
		/// </summary>
		[Parameter(Name = "HEX файл c ПО",
			Editor = EditorKind.FileSelector, ExtraParams = "файлы Intel HEX (*.hex) | *.hex")]
		public RelativeFilename firmwarePath;

		[Result (Name = "Идентификатор загруженного ПО")]
		public string LoadedFirmwareId;

		public Flasher(TestSet Set, string Name, string Description, string[] Args)
			: base(Set, Name, Description, Args)
		{
			// The second argument gives each stage's position on the form, 0 to 4 in the order the
			// stages run.
			stLoader = new VSLabel(this, 0, "инициализация загрузчика", ".");
			stFile = new VSLabel(this, 1, "файл с ПО", "");
			stIdent = new VSLabel(this, 2, "идентификатор ПО", "");
			stErase = new VSLabel(this, 3, "стирание FLASH памяти", "");
			stFlash = new VSProgressBar(this, 4, "программирование FLASH памяти");

			KeepaliveTimer = new System.Timers.Timer(250);
			KeepaliveTimer.Elapsed += KeepaliveTimer_Elapsed;
		}

		/// <summary>
		/// System.Timers.Timer raises this on a thread-pool thread, not on the thread running
		/// InternalExecute.
		/// </summary>
		void KeepaliveTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			// A tick that comes after the timer was stopped under the same lock writes nothing.
			lock (KeepaliveTimer)
				if (port != null && KeepaliveTimer.Enabled)
				{
					byte[] probeData = new byte[] { 0xFF };
					port.Write(probeData, 0, 1);
				}
		}

		/// <summary>
		/// Maps bytes 0x20 to 0x7F to characters and any other byte to a space, so the result is
		/// always len characters long. For example, 'L', '9', 0x00 gives "L9 ".
		/// </summary>
		private string getReadableString(byte[] buf, int offset, int len)
		{
			string ret = "";
			for (int i = 0; i < len; i++)
			{
				int index = offset + i;
				if (buf[index] >= 0x20 && buf[index] < 0x80)
					ret += ((char)buf[index]).ToString();
				else
					ret += " ";
			}
			return ret;
		}

		protected override void InternalExecute()
		{
			M4TestSet set = OwnerSet as M4TestSet;

			byte[] recvBuffer = new byte[128];
			int recvPointer = 0;

			// Приём от прибора идёт в recvBuffer[recvPointer]

			KeepaliveTimer.Enabled = false;

			port = set.GetLoaderPort();

			port.Open();
			try
			{
				stLoader.Active = true;
				stLoader.Text = "...";
				Sleep(100);

				// Before 'L' arrives, every byte lands in recvBuffer[0] and is overwritten. After
				// it, bytes go to successive slots until ACK, which is left out of the string. For
				// "L99.1" then ACK, the ACK sits at index 5 and recvPointer is 5. Read exceptions
				// are ignored, so only CheckCancel ends a silent wait.
				bool startCodeWasSeen = false;

				while (true)
				{
					CheckCancel();

					try
					{
						port.Read(recvBuffer, recvPointer, 1);

						/* L - первая буква в версии загрузчика */

						if(!startCodeWasSeen && recvBuffer[0] == 'L')
						{
							recvPointer = 1;
							startCodeWasSeen = true;
							continue;
						}

						if (startCodeWasSeen)
						{
							if (recvBuffer[recvPointer] == LOADER_ACK)
							{
								// Дождались подтверждения от загрузчика - выходим из ожидания
								break;
							}
							else
							{
								recvPointer++;
							}
						}
					}
					catch (Exception)
					{

					}
				}

				string versionStr = getReadableString(recvBuffer, 0, recvPointer);

				stLoader.Text = versionStr;

				// Only the text before the first '-' is checked.
				if (!versionStr.Split('-')[0].StartsWith("L99."))
				{
					throw new Exception("неподдерживаемый идентификатор загрузчика");
				}

				KeepaliveTimer.Enabled = true;

				stFile.Active = true;
				string filePath = RelativeFilename.InterpretRelativePath(firmwarePath.RelativePath);
				stFile.Text = filePath;

				bool loadingConfirmed = true;

				List<string> fileStrings = new List<string>();
				fileStrings.AddRange(File.ReadAllLines(filePath));

				try
				{

					// Blank lines are dropped so that index 0 is the first record and each later
					// index is one packet.
					for (int i = 0; i < fileStrings.Count; i++)
					{
						if (String.IsNullOrWhiteSpace(fileStrings[i]))
						{
							fileStrings.RemoveAt(i);
							i--;
						}
					}

					stIdent.Active = true;

					HexMemoryStream program = new HexMemoryStream();
					program.LoadFromFile(filePath, 0x1D020000, 0x1D07FFFF);
					byte[] programBytes = program.ToArray();

					HexMemoryStream bootRegion = new HexMemoryStream();
					bootRegion.LoadFromFile(filePath, 0x1FC08000, 0x1FC08FFF);
					byte[] bootRegionBytes = bootRegion.ToArray();

					// The 12-character identifier sits at 0x1D07FFE0, offset 0x5FFE0 of the image
					// loaded from 0x1D020000.
					string id = getReadableString(programBytes, 0x5FFE0, 12);
					stIdent.Text = id;

					if (id.Substring(0, 3).ToUpper() != "F10")
					{
						throw new Exception("недопустимый идентификатор загружаемого ПО: " + id);
					}

					// Starts from a fixed seed and adds every image byte except the last four,
					// then every boot-region byte. uint arithmetic wraps, and ~x + 1 negates
					// modulo 2^32, so a sum of 0x10 gives 0xFFFFFFF0. The result is compared with
					// the last four image bytes, read in BitConverter's byte order.
					uint checksum = 0x001FCD01;

					for (int i = 0; i < programBytes.Length - 4; i++)
					{
						checksum += programBytes[i];
					}

					for (int i = 0; i < bootRegionBytes.Length; i++)
					{
						checksum += bootRegionBytes[i];
					}

					checksum = ~checksum;
					checksum += 1;

					uint storedChecksum = BitConverter.ToUInt32(programBytes, programBytes.Length - 4);

					if (checksum != storedChecksum)
					{
						// Answering No only clears the flag. The failure is thrown after the
						// finally has stopped the keepalive.
						if (MessageBox.Show("Ошибка контрольной суммы загружаемого ПО\r\nВсе равно загрузить?",
							Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
							loadingConfirmed = false;
					}
				}
				finally
				{
					// The keepalive is stopped before any packet is sent, so no 0xFF byte lands
					// between packet bytes; the lock waits out a tick that is writing.
					lock (KeepaliveTimer)
						KeepaliveTimer.Enabled = false;
				}

				if (!loadingConfirmed)
				{
					throw new ETestFailure("Ошибка контрольной суммы загружаемого ПО");
				}

				stErase.Active = true;
				stErase.Text = "...";

				// 20 s applies to the reply to the first record, shown as the erase stage.
				port.ReadTimeout = 20000;

				string hexline = fileStrings[0];

				byte[] packet = PreparePacket(hexline);

				// ACK continues. A NACK retries, and a third NACK fails. Any other byte fails,
				// with its hex value in the message.
				for (int i = 0; i < 3; i++)
				{
					CheckCancel();
					port.Write(packet, 0, packet.Length);
					port.Read(recvBuffer, 0, 1);

					if (recvBuffer[0] == LOADER_ACK)
					{
						break;
					}
					else if (recvBuffer[0] == LOADER_NACK)
					{
						if(i < 2)  // Делаем 3 попытки
							NackCounter++;
						else
						{
							throw new ETestFailure("Ошибка записи");
						}
					}
					else
					{
						throw new ETestFailure("ответ прибора 0x" + string.Format("{0:X2}", recvBuffer[0]));
					}
					
				}

				stErase.Text = "OK";

				stFlash.Active = true;
				port.ReadTimeout = 3000;


				for (int i = 1; i < fileStrings.Count; i++)
				{
					CheckCancel();
					// With 101 lines, i = 1 gives 1% and i = 100 gives 100%.
					stFlash.Progress = (int)(100.0 * (i + 1) / fileStrings.Count);
					hexline = fileStrings[i];
					packet = PreparePacket(hexline);

					int retVal = 0;

					// Retries only on NACK. A third NACK or any other reply leaves retVal not
					// equal to ACK, and that fails the test.
					for (int j = 0; j < 3; j++)
					{
						port.Write(packet, 0, packet.Length);
						retVal = port.ReadByte();

						if (retVal != LOADER_NACK)
						{
							break;
						}
						NackCounter++;
					}

					if (retVal != LOADER_ACK)
					{
						throw new ETestFailure("нет подтверждения программирования FLASH");
					}
				}

				Sleep(3000);
				MessageBox.Show("Программирование завершено", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			finally
			{
				// Nulling port makes any later timer tick skip its write.
				KeepaliveTimer.Enabled = false;
				port.Close();
				port = null;
			}
		}

		/// <summary>
		/// Keeps ':' as the first byte and parses each following pair of hex digits into one byte,
		/// so ":0102" gives 0x3A, 0x01, 0x02. A trailing odd digit is dropped.
		/// </summary>
		private byte[] PreparePacket(string HexLine)
		{
			List<byte> PacketData = new List<byte>();

			PacketData.Add((byte)':');

			for (int i = 0; i < (HexLine.Length - 1) / 2; i++)
				PacketData.Add(Byte.Parse(HexLine.Substring(1 + i * 2, 2),
					System.Globalization.NumberStyles.HexNumber));

			return PacketData.ToArray();
		}

		private VSLabel stLoader;
		private VSLabel stFile;
		private VSLabel stIdent;
		private VSLabel stErase;
		private VSProgressBar stFlash;
		private System.Timers.Timer KeepaliveTimer;
		private const byte LOADER_ACK = 0x06;
		private const byte LOADER_NACK = 0x15;
		private int NackCounter;
		/// <summary>
		/// Shared with KeepaliveTimer_Elapsed; it is non-null only while InternalExecute holds the
		/// port open.
		/// </summary>
		private System.IO.Ports.SerialPort port;
	}
}
