/*
 * Picks one of two configurable texts for an integer result code, returning CanceledText for one
 * specific code and DefaultText for every other one.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Dormerio.Converter
{
  [ValueConversion(typeof(Int32), typeof(String))]
  public class ResultCodeToTextConverter : IValueConverter
  {
    public String CanceledText { get; set; }
    public String DefaultText { get; set; }

    public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
    {
      // A null, unset or non-Int32 value returns Binding.DoNothing, so the bound text keeps its
      // current value.
      if (value == null || value == System.Windows.DependencyProperty.UnsetValue || !value.GetType().Equals(typeof(System.Int32)))
        return System.Windows.Data.Binding.DoNothing;

      switch ((Int32)value)
      {        
        // The hex literal is larger than Int32.MaxValue, so unchecked reinterprets its bits as a
        // negative Int32.
        case unchecked((Int32)0x80070642): // The installation was canceled by the user.
          return CanceledText;
        default:
          return DefaultText;
      }
    }

    public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
      // The binding must be one-way.
      throw new NotSupportedException("Two way binding not supported.");
    }
  }
}
