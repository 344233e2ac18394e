namespace Galsanor.Utils
{
    /// <summary>
    /// Преобразования данных в текст.
    /// </summary>
    public static class Conversions
    {
        /// <summary>
        /// Байты массива десятичными числами через разделитель, например "5,0".
        /// </summary>
        public static string ArrayToString(byte[] arr, string separator)
        {
            return string.Join(separator, arr);
        }
    }
}
