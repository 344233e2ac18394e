/*
 * Holds a closed numeric interval as both doubles and display strings, built either from numbers
 * by the constructor or parsed from text by FromString. The constructor passes each bound through
 * Round.RoundToSignificantDigits and formats it, while FromString keeps the caller's text and
 * demands equal decimal places. Check tests a value against the stored doubles, and ToString joins
 * the two strings.
 */
using System;
using System.Linq;
using System.Globalization;
using Galsanor.Utils;

namespace Technolog {
   public class FloatRange {
      public double fMin { get; private set; }
      public double fMax { get; private set; }
      public string Min { get; private set; }
      public string Max { get; private set; }
      public int FractionalDigits { get; private set; }

      /// <summary>
      /// Inclusive at both ends: with bounds 1.5 and 2.25, both 1.5 and 2.25 pass.
      /// </summary>
      public bool Check(double valueToCheck) {
         return (valueToCheck >= this.fMin && valueToCheck <= this.fMax);
      }
      public override string ToString() {
         return this.Min + " .. " + Max;
      }

      private FloatRange() { }
      public FloatRange(double min, double max, int significantDigits) {
         this.fMin = Round.RoundToSignificantDigits(min, significantDigits);
         this.fMax = Round.RoundToSignificantDigits(max, significantDigits);
         // With significantDigits 3 the format is "0.###": up to three decimals with trailing
         // zeros dropped, so 2.250 prints as "2.25" and FractionalDigits becomes 2.
         string fmt = "0." + new string('#', significantDigits);
         this.Min = fMin.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
         this.Max = fMax.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture);
         int minDigits = fractionalDigitCount(this.Min);
         int maxDigits = fractionalDigitCount(this.Max);
         this.FractionalDigits = Math.Max(minDigits, maxDigits);
      }

      public static FloatRange FromString(string rangeStr) {
         if (String.IsNullOrEmpty(rangeStr)) return null;
         // At most two parts, so "1.5 .. 2.5" gives "1.5 " and " 2.5". Text without ".." yields
         // one part and throws.
         string[] parts = rangeStr.Split(new string[] { ".." }, 2, StringSplitOptions.None);
         if (parts.Length != 2) throw new Exception("FloatRange: некорректная входная строка: " + rangeStr);
         FloatRange res = new FloatRange();
         CultureInfo ci = CultureInfo.InvariantCulture;
         res.fMin = Convert.ToDouble(parts[0], ci);
         res.fMax = Convert.ToDouble(parts[1], ci);
         res.Min = parts[0].Trim();
         res.Max = parts[1].Trim();
         if (res.fMin > res.fMax) throw new Exception("FloatRange: левая граница диапазона должна быть меньше или равна правой: " + rangeStr);
         res.FractionalDigits = fractionalDigitCount(res.Min);
         if (res.FractionalDigits != fractionalDigitCount(res.Max)) throw new Exception("FloatRange: количество знаков в дробных частях не совпадает: " + rangeStr);
         return res;
      }

      private static int fractionalDigitCount(string sDbl) {
         if (!sDbl.Contains(".")) return 0;
         return (sDbl.Length - sDbl.IndexOf(".") - 1);
      }

   }
}
