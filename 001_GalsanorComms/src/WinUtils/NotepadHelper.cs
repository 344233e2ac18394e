using System.Diagnostics;
using System.IO;

namespace Galsanor.WinUtils
{
    public static class NotepadHelper
    {
        /// <summary>
        /// Показывает текст в Блокноте: пишет его во временный файл с именем по заголовку
        /// (Блокнот выводит имя файла в заголовке окна) и открывает этот файл.
        /// </summary>
        public static void ShowMessage(string text, string title)
        {
            string file = Path.Combine(Path.GetTempPath(), title + ".txt");
            File.WriteAllText(file, text);
            Process.Start("notepad.exe", "\"" + file + "\"");
        }
    }
}
