using System;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    /// <summary>
    /// Compares the bound enum with the converter parameter by name, so XAML can pass the parameter
    /// as a plain string.
    /// </summary>
    [ValueConversion(typeof(Enum), typeof(bool))]
    public class EnumToBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null || parameter == null)
                return false;

            // The comparison uses string forms with case ignored, so "repair" matches a Repair
            // member of any enum type.
            value = value.ToString();
            parameter = parameter.ToString();

            return string.Compare((string)value, (string)parameter, StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == DependencyProperty.UnsetValue || value == null || parameter == null || value is bool == false)
                return Binding.DoNothing;

            var isChecked = (bool)value;
            var par = parameter.ToString();

            // Only the button being checked writes back. Unchecking returns DoNothing, so the
            // button being cleared cannot overwrite the new value.
            if (isChecked)
            {
                // Enum.Parse here is case-sensitive, unlike Convert, and throws for a name that is
                // not a member of targetType.
                return Enum.Parse(targetType, par);
            }
            else
            {
                return Binding.DoNothing;
            }

        }
    }
}
