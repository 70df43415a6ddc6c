using Dormerio.Enums;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    /// <summary>
    /// Turns a 0 to 100 progress count into a fraction while applying, and shows full progress in
    /// any other state.
    /// </summary>
    [ValueConversion(typeof(int), typeof(double))]
    public class IntToProgressPercentConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values == DependencyProperty.UnsetValue || values.Length != 2 || values.Any(v => v == null || v == DependencyProperty.UnsetValue))
                return Binding.DoNothing;

            // Values are picked by type, not by position, so the two bindings may come in either
            // order.
            var rounds = values.OfType<int>().FirstOrDefault();
            var installationState = values.OfType<InstallationState>().FirstOrDefault();

            switch (installationState)
            {
                case InstallationState.Applying:
                    // Integer division is avoided by dividing by 100.0. For example, 45 gives
                    // 0.45, and 150 would give 1.5.
                    return (double)(rounds / 100.0);
                default:
                    break;
            }

            // Every state except Applying reports 1.0.
            return 1d;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
