/*
 * WPF value converter that shows an enum by its Description attribute text through GetDescription,
 * any other value by ToString, and null as an empty string.
 */
using Microsoft.Office.Interop.Visio;

using System;
using System.Windows.Data;

using MellaLor.Logging;
using MellaLor.Model;
using MellaLor.ViewModel;

using ComboBox = System.Windows.Controls.ComboBox;

namespace MellaLor.Util
{
    public class Converters
    {

    }
    public class EnumToDescriptionConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value == null)
                return string.Empty;

            return (value as Enum)?.GetDescription() ?? value.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Returning Binding.DoNothing makes a two-way binding leave the source value
            // unchanged.
            return Binding.DoNothing;
        }
    }
}
