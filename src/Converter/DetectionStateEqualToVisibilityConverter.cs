/*
 * Makes an element visible only when the bound DetectionState matches the one given as the
 * converter parameter, and collapses it otherwise; ConvertBack throws, so the binding must be
 * one-way.
 */
using Dormerio.Enums;
using System;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(DetectionState), typeof(Visibility))]
    public class DetectionStateEqualToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null, unset or non-DetectionState value, or a parameter that is not a
            // DetectionState, leaves the target property untouched instead of collapsing it.
            if (value == null
                || value == DependencyProperty.UnsetValue
                || value is DetectionState == false
                || parameter is DetectionState == false)
            {
                return Binding.DoNothing;
            }

            return (DetectionState)value == (DetectionState)parameter ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
