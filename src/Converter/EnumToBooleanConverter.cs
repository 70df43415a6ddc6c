/*
 * Links an enum property to a boolean one by comparing the enum's name with the converter
 * parameter. Setting the boolean to true writes the parsed parameter back to the source, while
 * false leaves the source unchanged.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace Dormerio.Converter
{
  [ValueConversion(typeof(Enum),typeof(Boolean))]
  public class EnumToBooleanConverter : IValueConverter
  {
    public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
    {
      if (value == null || parameter == null)
        return false;

      String checkValue = value.ToString();
      String targetValue = parameter.ToString();
      // The comparison ignores case, so the value Applying and the parameter "applying" give true.
      return String.Compare(checkValue, targetValue, StringComparison.InvariantCultureIgnoreCase) == 0;
    }

    public object ConvertBack(Object value, Type targetType, Object parameter, CultureInfo culture)
    {
      if (value == System.Windows.DependencyProperty.UnsetValue || value == null || parameter == null || !value.GetType().Equals(typeof(System.Boolean)))
        return System.Windows.Data.Binding.DoNothing;

      Boolean useValue = (Boolean)value;
      String targetValue = parameter.ToString();
      if (useValue)
        return Enum.Parse(targetType, targetValue);
      else
        return System.Windows.Data.Binding.DoNothing;
    }
  }

}
