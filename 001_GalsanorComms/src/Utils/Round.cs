using System;

namespace Galsanor.Utils
{
    /// <summary>
    /// Округление чисел
    /// </summary>
    public static class Round
    {
        /// <summary>
        /// Округляет значение до заданного числа значащих цифр, например 1234.5 до 3 цифр даёт 1230.
        /// </summary>
        public static double RoundToSignificantDigits(double value, int digits)
        {
            if (value == 0 || double.IsNaN(value) || double.IsInfinity(value)) return value;
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1);
            return scale * Math.Round(value / scale, digits);
        }
    }
}
