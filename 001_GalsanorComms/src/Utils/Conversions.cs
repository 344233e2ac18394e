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
    }
}
