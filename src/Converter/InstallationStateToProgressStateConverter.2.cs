using Dormerio.Enums;
using System;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(InstallationState), typeof(System.Windows.Shell.TaskbarItemProgressState))]
    public class InstallationStateToProgressStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || value == DependencyProperty.UnsetValue || value is InstallationState == false)
                return Binding.DoNothing;

            switch ((InstallationState)value)
            {
                // Applied also keeps Normal, so the indicator stays visible after the work
                // finishes.
                case InstallationState.Applying:
                    return System.Windows.Shell.TaskbarItemProgressState.Normal;
                case InstallationState.Applied:
                    return System.Windows.Shell.TaskbarItemProgressState.Normal;
                // Error shows the taskbar indicator in its error state.
                case InstallationState.Failed:
                    return System.Windows.Shell.TaskbarItemProgressState.Error;
            }

            // None hides the taskbar progress indicator for all other states.
            return System.Windows.Shell.TaskbarItemProgressState.None;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
