using Dormerio.Helper;
using Dormerio.Properties;
using System;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    /// <summary>
    /// Chooses the cancelled caption for one specific result code and the default caption for every
    /// other code.
    /// </summary>
    [ValueConversion(typeof(int), typeof(string))]
    public class ResultCodeToTextConverter : IValueConverter
    {
        public string CanceledText { get; set; }
        public string DefaultText { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed int is accepted, so a long or a string result returns DoNothing.
            if (value == null || value == DependencyProperty.UnsetValue || value is int == false)
                return Binding.DoNothing;

            switch ((int)value)
            {
                // This is the only code mapped to CanceledText. Every other value, including 0,
                // shows DefaultText.
                case -2147023294:
                    return CanceledText;
                default:
                    break;
            }

            return DefaultText;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
