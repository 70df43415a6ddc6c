/*
 * Reduces a multi-binding's values to the FlowDescription held in the Tag of the first checked
 * ToggleButton among them; values that are not ToggleButtons are ignored.
 */
using Dormerio.Enums;
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace Dormerio.Converter
{
    public class SelectionToFlowDescriptionConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A single null or unset value among the inputs makes the whole conversion return
            // Binding.DoNothing.
            if (values == null || values == System.Windows.DependencyProperty.UnsetValue || values.Any(v => v == System.Windows.DependencyProperty.UnsetValue || v == null))
                return Binding.DoNothing;

            // IsChecked null, the indeterminate state, counts as unchecked; with several checked
            // buttons, the earliest in binding order wins.
            var checkedButton = values.OfType<ToggleButton>().FirstOrDefault(t => t.IsChecked.HasValue && t.IsChecked.Value);
            if (checkedButton == null || checkedButton.Tag is FlowDescription == false)
                return Binding.DoNothing;

            return (FlowDescription)checkedButton.Tag;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
