using System;
using System.ComponentModel;
using System.Linq;

namespace Galsanor.Utils
{
    public static class EnumDescription
    {
        /// <summary>
        /// Текст атрибута [Description] значения перечисления, а без него - имя значения.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            string name = value.ToString();
            var da = value.GetType().GetField(name)?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;
            return da != null ? da.Description : name;
        }
    }
}
