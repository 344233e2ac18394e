using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace Galsanor.Utils
{
    /// <summary>
    /// Конвертер перечисления для PropertyGrid: значения показываются текстом из [Description]
    /// (или именем), а для перечислений с числовыми значениями (BaudRate) - числом.
    /// </summary>
    public class EnumTypeConverter : EnumConverter
    {
        public EnumTypeConverter(Type enumType) : base(enumType) { }

        private string display(object value)
        {
            string name = Enum.GetName(EnumType, value);
            var da = EnumType.GetField(name)?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            if (da != null) return da.Description;
            // b2400 and the like are shown as the number itself
            string n = Convert.ToInt64(value).ToString();
            return name == "b" + n ? n : name;
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            if (destinationType == typeof(string) && value != null && Enum.IsDefined(EnumType, value))
                return display(value);
            return base.ConvertTo(context, culture, value, destinationType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            if (value is string s)
            {
                foreach (object v in Enum.GetValues(EnumType))
                    if (display(v) == s.Trim()) return v;
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
}
