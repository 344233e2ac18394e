namespace Galsanor.Utils
{
    /// <summary>
    /// Преобразования данных в текст.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// Элементы массива через разделитель, например "5,0".
        /// </summary>
        public static string ArrayToString<T>(this System.Collections.Generic.IEnumerable<T> arr, string separator)
        {
            return string.Join(separator, arr);
        }

        /// <summary>
        /// Сдвиг латинских букв и цифр на n позиций по кругу своего ряда (A-Z, a-z, 0-9); прочие символы
        /// не меняются. ROT_N(ROT_N(s, n), -n) == s.
        /// </summary>
        public static string ROT_N(string s, int n)
        {
            char[] c = s.ToCharArray();
            for (int i = 0; i < c.Length; i++)
            {
                char first = c[i] >= 'A' && c[i] <= 'Z' ? 'A' : c[i] >= 'a' && c[i] <= 'z' ? 'a' : c[i] >= '0' && c[i] <= '9' ? '0' : '\0';
                if (first == '\0') continue;
                int len = first == '0' ? 10 : 26;
                c[i] = (char)(first + ((c[i] - first + n) % len + len) % len);
            }
            return new string(c);
        }
    }
}
