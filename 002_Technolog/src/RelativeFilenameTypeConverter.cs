/*
 * Lets a property grid show and edit a RelativeFilename as plain text: text coming in becomes a
 * new RelativeFilename, and a value goes out as its RelativePath. Any other type falls back to the
 * base TypeConverter.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Technolog
{
	/// <summary>
	/// Преобразует RelativeFilename в текст (относительный путь) и обратно для PropertyGrid.
	/// </summary>
	public class RelativeFilenameTypeConverter : TypeConverter
	{
		public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
		{
			return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
		}

		public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
		{
			// Blank or whitespace-only text gives null rather than a RelativeFilename.
			if (value is string s) return String.IsNullOrWhiteSpace(s) ? null : new RelativeFilename(s);
			return base.ConvertFrom(context, culture, value);
		}

		public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
		{
			if (destinationType == typeof(string)) return (value as RelativeFilename)?.RelativePath ?? "";
			return base.ConvertTo(context, culture, value, destinationType);
		}
	}
}
