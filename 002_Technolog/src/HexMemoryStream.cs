using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;

namespace Technolog
{
	/// <summary>
	/// Memory stream filled from Intel HEX files; offset 0 of the stream is address imageBase.
	/// </summary>
	public class HexMemoryStream : MemoryStream
	{
		private int addrOffset;
		private int imageBase = 0;
		private int imageLimit = 0;

		/// <summary>
		/// Обрабатывает строку Intel HEX File.
		/// Для обработки типов записи 02 (Extended Segment Address) и 03 (Start Segment Address) выбрасывает исключение.
		/// Для типов записи 01 (End Of File) и 04 (Extended Linear Address) возвращает null.
		/// address возвращает адрес, по которому лежат извлечённые из строки данные;
		/// для записи конца файла возвращает -1, для записи расширенного адреса -- новое смещение
		/// </summary>
		/// <param name="line">Строка </param>
		/// <param name="typeOfRecord">вид записи (01 - конец файла, 04 - расширенный адрес и т. п.)</param>
		private Byte[] HexParseLine(String line, out byte typeOfRecord, out int addr)
		{
			// count, two address bytes, type, up to 255 data bytes and the checksum
			byte[] lineBytes = new byte[4 + 255];
			byte byteCnt;
			if (line.Length < 3 || !line.StartsWith(":") || !Byte.TryParse(line.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, null, out byteCnt))
				throw new Exception("некорректное начало строки в hex-файле: " + line);
			// Reads the count, two address bytes, the type, byteCnt data bytes and the checksum; a
			// short line throws from Substring.
			for (int i = 0; i < 3 + byteCnt + 1; i++)
			{
				lineBytes[i] = Convert.ToByte(line.Substring(3 + i * 2, 2), 16);
			}
			// The checksum makes the sum of all record bytes 0 mod 256; the count is subtracted
			// here, the rest in the loop.
			byte checkSum = unchecked((byte)-byteCnt);
			for (int i = 0; i < byteCnt + 3; i++)
			{
				checkSum -= lineBytes[i];
			}
			if (checkSum != lineBytes[byteCnt + 3]) throw new Exception("ошибка контрольной суммы в строке hex-файла: " + line);
			typeOfRecord = lineBytes[2];
			switch (typeOfRecord)
			{
				case 0:
					// Full address is the upper 16 bits from the last type 04 record plus the
					// 16-bit record address.
					addr = (addrOffset + (lineBytes[0] << 8)) | lineBytes[1];
					byte[] res = new byte[byteCnt];
					Array.Copy(lineBytes, 3, res, 0, byteCnt);
					return res;
				case 1:
					addr = -1;
					return null;
				case 4:
					// Type 04 holds the upper 16 bits of the address, so 0x0800 gives an offset of
					// 0x08000000.
					addrOffset = (lineBytes[3] << 24) | (lineBytes[4] << 16);
					addr = addrOffset;
					return null;
				default:
					throw new Exception("неподдерживаемый тип записи в hex файле: " + line);
			}
		}
		/// <summary>
		/// Удаляет содержимое потока и заменяет его данными из Intel HEX File
		/// </summary>
		private void LoadHex(String FileName)
		{
			List<String> lines = new List<string>();
			lines.AddRange(File.ReadAllLines(FileName));
			try
			{
				// The stream is emptied first. With a limit, it is then filled with 0xFF over
				// imageBase..imageLimit, so gaps read as 0xFF and the image has a fixed size.
				this.SetLength(0);
				if (imageLimit > 0)
				{
					int imageSize = imageLimit - imageBase + 1;
					byte[] theImage = Enumerable.Repeat((byte)0xFF, imageSize).ToArray();
					this.Write(theImage, 0, imageSize);
				}
				for (int i = 0; i < lines.Count; i++)
				{
					int addr; byte typeOfRecord;
					byte[] data = HexParseLine(lines[i], out typeOfRecord, out addr);
					if (typeOfRecord == 0 && data != null && data.Length > 0)
					{
						// Only the start address is tested; a record starting inside the window
						// can still write past imageLimit and grow the stream.
						if (imageLimit == 0 || (addr <= imageLimit))
						{
							// если образ не лимитирован, или адрес памяти извлечённых данных входит в образ
							if (imageLimit != 0 && (addr < imageBase || addr > imageLimit))
							{
								continue;
							}
							this.Seek(addr - imageBase, System.IO.SeekOrigin.Begin);
							this.Write(data, 0, data.Length);
						}
					}
					else if (typeOfRecord == 1) break;//Если встретился End Of File, то закончить обработку
				}
			}
			catch (Exception e)
			{
				// Parse errors are rethrown with a common prefix; the original exception type is
				// lost.
				throw new Exception("некорректный формат hex файла: " + e.Message);
			}
		}
		/// <summary>
		/// ImageLimit of 0 means no limit: data is written at addr minus ImageBase and the stream
		/// grows as needed.
		/// </summary>
		public void LoadFromFile(string FileName, int ImageBase, int ImageLimit)
		{
			imageBase = ImageBase;
			imageLimit = ImageLimit;
			LoadHex(FileName);
		}
	}
}
