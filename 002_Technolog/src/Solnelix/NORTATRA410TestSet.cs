using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Galsanor.Comms;
using Galsanor.Comms.Connections;
using Galsanor.Meters;
using Technolog.M4T;

namespace Technolog.Solnelix
{
	/// <summary>
	/// Тестовый набор ЛГК410
	/// </summary>
	public class NORTATRA410TestSet : M4TestSet
	{
		public const string TargetName = "ЛГК410";

		/// <summary>
		/// Тип прибора ЛГК410 в ответе на запрос сеанса
		/// </summary>
		public static readonly byte[] SOLNELIX_IDENT = { 0x10, 0x04 };

		/// <summary>
		/// Формат вывода заводского номера
		/// </summary>
		public const string SN_DISPLAY_FORMAT = "00000";

		/// <summary>
		/// Расходомеры линии ищутся по сетевым номерам 1..MAX_NT (места стенда); ожидание ответа
		/// каждого номера, мс
		/// </summary>
		const int MAX_NT = 16, SEARCH_TIMEOUT = 150;

		/// <summary>
		/// Журнал юстировки: расходомеры, события и записанные при них коэффициенты
		/// </summary>
		static readonly string journalFile = Program.exePath + "\\lgk410journal.xml";
		static readonly object journalLock = new object();

		#region Параметры рабочего места
		[Parameter(StorageType = ParameterStorageType.Local, Name = "Эталонный расход Qэ", Description = "Последнее введённое значение эталонного расхода, м³/ч")]
		public double storedQe;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Адрес принтера этикеток", Description = "Сетевой адрес принтера этикеток G5xx")]
		public string printerAddr;

		[Parameter(StorageType = ParameterStorageType.Local, Name = "Порт принтера этикеток", Description = "TCP-порт принтера этикеток G5xx")]
		public int printerPort;
		#endregion

		/// <summary>
		/// Параметры расходомера с верхним пределом Gв = Qmax (м³/ч): DN (мм), Gн и Gно (м³/ч) и цена
		/// импульса C (л/имп)
		/// </summary>
		public class FmDef
		{
			public readonly int DN, Qmax;
			public readonly double Gn, Gno, C_ltrpp;

			public FmDef(Diameters dn, int qmax, double gn, double gno, double c)
			{
				DN = (int)dn; Qmax = qmax; Gn = gn; Gno = gno; C_ltrpp = c;
			}
		}

		// По строке на каждый DN; зауженный канал - половина Qmax того же DN.
		public static readonly FmDef[] fmDefs_Std = {
			new FmDef(Diameters.D20, 10, 0.04, 0.02, 1),
			new FmDef(Diameters.D32, 30, 0.12, 0.06, 1),
			new FmDef(Diameters.D50, 60, 0.24, 0.12, 10),
			new FmDef(Diameters.D80, 160, 0.64, 0.32, 10),
			new FmDef(Diameters.D100, 250, 1, 0.5, 10)
		};
		public static readonly FmDef[] fmDefs_Narrow = {
			new FmDef(Diameters.D20, 5, 0.02, 0.01, 1),
			new FmDef(Diameters.D32, 15, 0.06, 0.03, 1),
			new FmDef(Diameters.D50, 30, 0.12, 0.06, 10),
			new FmDef(Diameters.D80, 80, 0.32, 0.16, 10),
			new FmDef(Diameters.D100, 125, 0.5, 0.25, 10)
		};

		public NORTATRA410TestSet(string profileFilename) : base(profileFilename, Meter.LGK410, BaudRate.b9600)
		{
		}

		public override string TargetDeviceName { get { return TargetName; } }

		public override string BarDevCode { get { return "410"; } }

		protected override byte[] deviceIdentBytes { get { return SOLNELIX_IDENT; } }

		public override string SerialNoDisplayFormat { get { return SN_DISPLAY_FORMAT; } }

		/// <summary>
		/// Qmax расходомеров данного DN: половинный (зауженный канал) и полный
		/// </summary>
		public static void GetQmaxes(int dn, out int halfQmax, out int fullQmax)
		{
			halfQmax = fmDefs_Narrow.Single(x => x.DN == dn).Qmax;
			fullQmax = fmDefs_Std.Single(x => x.DN == dn).Qmax;
		}

		/// <summary>
		/// Поля тега версии SYSVER через ';': DN, DN архива, версия ПО ("a.b.c.d.e"), подверсия ПО и
		/// версия прибора. Недостающее поле - пусто, не заданный DN - 0.
		/// </summary>
		public static void splitVerTag(string ver, out int dn, out int arhdn, out string soft, out string subsoft, out string version)
		{
			string[] f = (ver + ";;;;").Split(';');
			int.TryParse(f[0], out dn);
			int.TryParse(f[1], out arhdn);
			soft = f[2];
			subsoft = f[3];
			version = f[4];
		}

		/// <summary>
		/// Версия ПО расходомера, "a.b.c.d.e"
		/// </summary>
		public string FirmwareVersion
		{
			get
			{
				int dn, arhdn;
				string soft, subsoft, version;
				splitVerTag(Convert.ToString(readTag(0xFF, SysTag.SYSVER)), out dn, out arhdn, out soft, out subsoft, out version);
				return soft;
			}
		}

		public object readTag(byte nt, SysTag tag)
		{
			return readTag(nt, 0, (int)tag);
		}

		/// <summary>
		/// Значения параметров в порядке запроса
		/// </summary>
		public object[] readTags(byte nt, params SysTag[] tags)
		{
			return readTags(nt, new int[tags.Length], tags.Select(t => (int)t).ToArray());
		}

		public void writeTag(byte nt, SysTag tag, string value)
		{
			writeTag(nt, 0, (int)tag, value);
		}

		/// <summary>
		/// Пользовательские данные (канал 1); null стирает данное
		/// </summary>
		public void writeTag(byte nt, UserTag tag, string value)
		{
			writeTag(nt, 1, (int)tag, value ?? "");
		}

		/// <summary>
		/// Запись параметра расходомеру с заводским номером sn: прежде проверяется, что по адресу nt
		/// отвечает именно он
		/// </summary>
		public void writeProtectedTag(string sn, byte nt, SysTag tag, string value)
		{
			int actual = serialOf(nt);
			if (actual.ToString() != sn)
				throw new ETestFailure(String.Format("по адресу {0} отвечает расходомер № {1}, а не № {2}", nt, actual, sn));
			writeTag(nt, tag, value);
		}

		/// <summary>
		/// Заводской номер расходомера; не присвоенный - -1
		/// </summary>
		int serialOf(byte nt)
		{
			string sn = M4IdentToString((uint)readTag(nt, 0, TAG_SERIAL));
			return sn == "" ? -1 : Convert.ToInt32(sn);
		}

		/// <summary>
		/// Расходомеры ЛГК410 на линии: на запрос сеанса отвечает каждый по своему сетевому номеру.
		/// showProgress - показывать опрашиваемый номер в строке состояния.
		/// </summary>
		public M410Id[] GetAttachedDevices(bool showProgress)
		{
			var found = new List<M410Id>();
			int timeout = conn.ReadTimeout;
			conn.ReadTimeout = SEARCH_TIMEOUT;
			try
			{
				for (byte nt = 1; nt <= MAX_NT; nt++)
				{
					if (showProgress) Stat4 = "поиск: NT " + nt;
					byte[] ident;
					try
					{
						ident = m4proto.Handshake(nt);
					}
					catch (ECommException)
					{
						continue;
					}
					if (ident.Take(SOLNELIX_IDENT.Length).SequenceEqual(SOLNELIX_IDENT))
						found.Add(new M410Id() { devType = BitConverter.ToUInt16(ident, 0), nt = nt, serialNo = serialOf(nt) });
				}
			}
			finally
			{
				conn.ReadTimeout = timeout;
				if (showProgress) Stat4 = "";
			}
			return found.ToArray();
		}

		/// <summary>
		/// Проверка штрихкода с DN в виде Diameters
		/// </summary>
		public string CheckBarcode(string code, out string devCode, out Diameters dn, out string mfg, out int serial, out bool formatOk, out bool? genuine)
		{
			int n;
			string err = CheckBarcode(code, out devCode, out n, out mfg, out serial, out formatOk, out genuine);
			dn = (Diameters)n;
			return err;
		}

		#region Журнал юстировки
		/// <summary>
		/// Событие юстировки: источник, параметр, эталонный расход, время стабильности расхода (с) и
		/// число отсчётов. Возвращает номер события для postWriteTag.
		/// </summary>
		public int postEvent(string source, SysTag tag, double? Qe = null, int stableSeconds = 0, int samples = 0)
		{
			return journal(doc =>
			{
				int id = doc.DocumentElement.SelectNodes("Event").Count + 1;
				add(doc.DocumentElement, "Event", "ID", id, "Time", DateTime.Now.ToString("s"), "Source", source, "Tag", tag,
					"Qe", Qe, "StableSeconds", stableSeconds, "Samples", samples);
				return id;
			});
		}

		/// <summary>
		/// Запись параметра при событии eventId: расходомер, Qп, K, Kvar, sK, Q, предупреждения, прежнее и новое значения
		/// </summary>
		public void postWriteTag(int eventId, int sn, double? Qp, double? K, double? Kvar, double? sK, double Q, string warnings, double? oldValue, double? newValue)
		{
			journal(doc => add((XmlElement)doc.SelectSingleNode("/Journal/Event[@ID='" + eventId + "']"), "Write", "SN", sn,
				"Qp", Qp, "K", K, "Kvar", Kvar, "sK", sK, "Q", Q, "Warnings", warnings, "Old", oldValue, "New", newValue));
		}

		/// <summary>
		/// Сведения о расходомере: код производителя, версия, тип проточной части
		/// </summary>
		public void upsertMeter(int sn, int mfgCode, string version, Orifice orifice)
		{
			journal(doc =>
			{
				var m = doc.SelectSingleNode("/Journal/Meter[@SN='" + sn + "']") as XmlElement ?? add(doc.DocumentElement, "Meter", "SN", sn);
				return add(m, null, "MfgCode", mfgCode, "Version", version, "Orifice", orifice);
			});
		}

		/// <summary>
		/// Изменение журнала (файл рядом с программой; создаётся при первой записи)
		/// </summary>
		static T journal<T>(Func<XmlDocument, T> change)
		{
			lock (journalLock)
			{
				XmlDocument doc = new XmlDocument() { XmlResolver = null };
				if (File.Exists(journalFile)) doc.Load(journalFile);
				else doc.AppendChild(doc.CreateElement("Journal"));
				T res = change(doc);
				doc.Save(journalFile);
				return res;
			}
		}

		/// <summary>
		/// Добавляет элемент name (null - сам parent) с атрибутами из пар "имя, значение"; null не пишется
		/// </summary>
		static XmlElement add(XmlElement parent, string name, params object[] attrs)
		{
			XmlElement e = name == null ? parent : (XmlElement)parent.AppendChild(parent.OwnerDocument.CreateElement(name));
			for (int i = 0; i < attrs.Length; i += 2)
				if (attrs[i + 1] != null) e.SetAttribute((string)attrs[i], Convert.ToString(attrs[i + 1], CultureInfo.InvariantCulture));
			return e;
		}
		#endregion
	}
}
