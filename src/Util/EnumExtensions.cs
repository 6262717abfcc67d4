/*
 * Extension that maps an enum value to the text of its Description attribute, or to ToString when
 * there is none.
 */
using System;
using System.Linq;
using System.Reflection;

namespace MellaLor.Util
{
    public static class EnumExtensions
    {
        public static string GetDescription(this Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            // Combined flags or undefined numeric values have no matching field, so they fall back
            // to ToString too.
            if (field == null) return value.ToString();

            return field.GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                        .FirstOrDefault() is System.ComponentModel.DescriptionAttribute attr
                        ? attr.Description
                        : value.ToString();
        }
    }
}
