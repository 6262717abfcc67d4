/*
 * Maps a type code to a display name for WPF bindings, matching on the bound value's string form.
 * Codes 0 to 7 each have their own name, and any other text falls back to Text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;

namespace MellaLor.Converters
{
    public class TypeToDescConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            string retValue = "";

            // Matching is on ToString(), so an integer 3 and the string "3" both give Boolean.
            switch (value.ToString())
            {
                case "0":
                    retValue = "Text";
                    break;
                case "1":
                    retValue = "Fixed List";
                    break;
                case "2":
                    retValue = "Number";
                    break;
                case "3":
                    retValue = "Boolean";
                    break;
                case "4":
                    retValue = "Variable List";
                    break;
                case "5":
                    retValue = "Date";
                    break;
                case "6":
                    retValue = "Duration";
                    break;
                case "7":
                    retValue = "Currency";
                    break;
                // Unknown codes such as "8" or "abc" show as Text, the same as code 0, so the name
                // cannot tell them apart.
                default:
                    retValue = "Text";
                    break;

            }
            return retValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {

            // Hands the description back unchanged instead of mapping it back to a numeric code.
            return value;
        }
    }
}
