/*
 * Maps an InstallationState to a taskbar progress state. Applying and Applied show a normal
 * indicator, and Failed shows an error. Any other state hides it. IntToProgressPercentConverter
 * reports 1 for every state but Applying, so Applied shows a full normal bar.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Shell;
using Dormerio.Enums;

namespace Dormerio.Converter
{
  [ValueConversion(typeof(InstallationState), typeof(TaskbarItemProgressState))]
  public class InstallationStateToProgressStateConverter : IValueConverter
  {
    public Object Convert(Object value, Type targetType, Object parameter, CultureInfo culture)
    {
      // Input that is not an InstallationState leaves the target unchanged.
      if (value == null || value == System.Windows.DependencyProperty.UnsetValue || !value.GetType().Equals(typeof(Dormerio.Enums.InstallationState)))
        return System.Windows.Data.Binding.DoNothing;

      switch ((InstallationState)value)
      {
        case InstallationState.Applying:
          return TaskbarItemProgressState.Normal;
        case InstallationState.Applied:
          return TaskbarItemProgressState.Normal;
        case InstallationState.Failed:
          return TaskbarItemProgressState.Error;
        default:
          // None hides the taskbar progress indicator.
          return TaskbarItemProgressState.None;
      }
    }

    public Object ConvertBack(Object value, Type targetType, Object parameter, System.Globalization.CultureInfo culture)
    {
      throw new NotSupportedException("Two way binding not supported.");
    }
  }
}
