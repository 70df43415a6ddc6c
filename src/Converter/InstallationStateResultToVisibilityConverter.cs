/*
 * Shows an element only when the bound InstallationState equals the state passed as the converter
 * parameter and collapses it otherwise; ConvertBack throws, so the binding must be one-way.
 */
using Dormerio.Enums;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(InstallationState), typeof(Visibility))]
    public class InstallationStateResultToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // If either the value or the parameter is not an InstallationState, Binding.DoNothing
            // keeps the current visibility instead of collapsing.
            if (value == null || value == DependencyProperty.UnsetValue || value is InstallationState == false || parameter is InstallationState == false)
                return Binding.DoNothing;

            var checkValue = (InstallationState)parameter;
            var currentValue = (InstallationState)value;

            return currentValue == checkValue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
