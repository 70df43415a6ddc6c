using System;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    /// <summary>
    /// Maps a bool to one of two configured values, so visibility, text and similar values can be
    /// chosen without separate converters.
    /// </summary>
    public class BoolToValueConverter<T> : IValueConverter
    {
        public T FalseValue { get; set; }

        public T TrueValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null maps to FalseValue. Any other non-bool input fails the cast and throws.
            return value == null ? FalseValue : (bool)value ? TrueValue : FalseValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only a value equal to TrueValue maps back to true. FalseValue, null and anything
            // else give false.
            return value != null && value.Equals(TrueValue); ;
        }
    }

   /// <summary>
   /// A non-generic subclass, because XAML resources cannot create generic types directly.
   /// </summary>
   public class BoolToTextConverter : BoolToValueConverter<string>
    {
        public BoolToTextConverter()
        {
        }
    }

}
