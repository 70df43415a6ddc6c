/*
 * Turns a FlowStep into its view by creating a new instance of the step's ViewType on every
 * conversion, so each step change builds a fresh control.
 */
using Dormerio.Models;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(FlowStep), typeof(UserControl))]
    public class FlowStepToViewConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) 
        {
            // Anything other than a FlowStep yields an empty UserControl, clearing the content
            // rather than keeping the old view.
            if (value == null || value == DependencyProperty.UnsetValue || value is FlowStep == false)
                return new UserControl();

            var step = value as FlowStep;
            var view = Activator.CreateInstance(step.ViewType) as FrameworkElement;
            return view;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
