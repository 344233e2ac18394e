using System;
using System.ComponentModel;

namespace Technolog {
	/// <summary>
	/// Класс для представления путей относительно каталога запуска
	/// </summary>
	[TypeConverter(typeof(RelativeFilenameTypeConverter))]
	public class RelativeFilename {
		/// <summary>
		/// Макро, заменяющее каталог запуска
		/// </summary>
		private const string EXE_DIR_MACRO = "$(TECHNO)";
		/// <summary>
		/// Путь, относительный каталога запуска
		/// </summary>
		public readonly string RelativePath;
		/// <summary>
		/// путь в файловой системе (каталог запуска + относительный путь)
		/// </summary>
		private readonly string Expanded;
		/// <summary>
		/// Создаёт объект класса RelativeFilename
		/// </summary>
		/// <param name="filename">путь относительно каталога запуска (если путь абсолютный и указывает на каталог запуска - будет сконвертирован в относительный)</param>
		public RelativeFilename(string filename) {
			// An absolute path under the start directory is stored with the $(TECHNO) prefix, so
			// settings survive moving the program folder; the expanded form is computed once here.
			RelativePath = MakeRelativePath(filename);
			Expanded = InterpretRelativePath(RelativePath);
		}
		/// <summary>
		/// Строковое представление объекта класса RelativeFilename -- вывод пути в файловой системе
		/// </summary>
		public override string ToString() {
			return Expanded;
		}
		/// <summary>
		/// Создаёт относительный путь
		/// </summary>
		/// <param name="Path">абсолютный путь</param>
		/// <returns>относительный путь</returns>
		public static string MakeRelativePath(string Path) {
			if (Path == null) return null;
			Path = Path.Trim();
			// Paths already starting with a macro are kept as they are, so converting twice gives
			// the same result.
			if (Path.ToUpper().StartsWith("$(")) return Path;
			// The prefix match ignores case, like Windows paths; e.g. "c:\app\x.fpx" with exePath
			// "C:\App" becomes "$(TECHNO)\x.fpx".
			if (Path.ToUpper().IndexOf(Program.exePath.ToUpper()) == 0) {
				Path = EXE_DIR_MACRO + Path.Substring(Program.exePath.Length, Path.Length - Program.exePath.Length);
			}
			return Path;
		}
		/// <summary>
		/// Возвращает абсолютный путь в файловой системе по относительному пути
		/// </summary>
		/// <param name="Path">Относительный путь</param>
		/// <returns>абсолютный путь в файловой системе</returns>
		public static string InterpretRelativePath(string Path) {
			// Unlike MakeRelativePath, a null argument throws here, and the "$(" test is
			// case-sensitive.
			Path = Path.Trim();
			if (Path.StartsWith("$(")) {
				// Looks for ')' from index 2; if there is none, the whole string is taken as the
				// macro and ExpandMacro rejects it.
				int ofs = Path.IndexOf(')', 2) + 1;
				if (ofs == 0) ofs = Path.Length;
				string Macro = Path.Substring(0, ofs);
				string rest = Path.Substring(Macro.Length, Path.Length - Macro.Length);
				return RelativeFilename.ExpandMacro(Macro) + rest;
			}
			return Path;
		}
		/// <summary>
		/// Раскрывает макроподстановку по относительному имени
		/// </summary>
		/// <param name="macro">Раскрываемое макро</param>
		/// <returns>значение макроподстановки</returns>
		private static string ExpandMacro(string macro) {
			if (!macro.StartsWith("$(") || !macro.EndsWith(")"))
				throw new System.Exception("некорректный формат макро: " + macro);
			// Only $(TECHNO) is accepted, in any letter case; any other macro throws instead of
			// passing through.
			if (macro.ToUpper() == EXE_DIR_MACRO) {
				return Program.exePath;
			} else {
				throw new System.Exception("неподдерживаемое макро: " + macro);
			}
		}
	}
}
