/*
 * Chooses between two configured values, TrueValue and FalseValue, from a boolean input;
 * BoolToTextConverter fixes T to String.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Dormerio.Converter
{
  public class BoolToValueConverter<T> : IValueConverter
  {
    public T FalseValue { set; get; }
    public T TrueValue { set; get; }

    public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
    {
      // Null counts as false; a non-Boolean value throws InvalidCastException on the cast.
      return value == null ? this.FalseValue : (Boolean)value ? this.TrueValue : this.FalseValue;
    }

    public Object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
    {
      // Only a value equal to TrueValue maps back to true.
      return value != null && value.Equals(this.TrueValue);
    }
  }
}
