/*
 * Turns a progress integer and an InstallationState, given together by a multi-binding, into a
 * fraction for a progress display. Only the Applying state uses the integer; every other state
 * reports a full bar.
 */
using System;
using System.Linq;
using System.Windows;
using System.Globalization;
using System.Windows.Data;
using Dormerio.Enums;

namespace Dormerio.Converter
{
  [ValueConversion(typeof(Int32), typeof(Double))]
  public class IntToProgressPercentConverter : IMultiValueConverter
  {
    public Object Convert(Object[] values, Type targetType, Object parameter, CultureInfo culture)
    {
      // Exactly two values are needed, and neither may be null or unset; otherwise the target is
      // left unchanged.
      if (values == null || values == System.Windows.DependencyProperty.UnsetValue || values.Length != 2 || values.Any(v => v == null || v == System.Windows.DependencyProperty.UnsetValue))
        return System.Windows.Data.Binding.DoNothing;

      // Each value is picked by type, so the order of the two bindings does not matter; a missing
      // Int32 gives 0 and a missing state gives the enum's default.
      Int32 progress = values.OfType<Int32>().FirstOrDefault();
      InstallationState state = values.OfType<InstallationState>().FirstOrDefault();

      switch (state)
      {
        case InstallationState.Applying:
          // For example, 45 becomes 0.45.
          return progress / 100.0;
        default:
          return 1.0;
      }
    }

    public Object[] ConvertBack(Object value, Type[] targetTypes, Object parameter, CultureInfo culture)
    {
      throw new NotSupportedException("Two way binding not supported.");
    }
  }
}
