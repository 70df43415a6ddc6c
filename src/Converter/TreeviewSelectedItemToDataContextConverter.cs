/*
 * Resolves a tree view's selected item to the InstallationOptionGroupEntry that owns it, expecting
 * the selected item as the first value and the collection of groups as the second.
 */
using Dormerio.Models;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    public class TreeviewSelectedItemToDataContextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values == null || values.Length != 2 || values.Any(v => v == DependencyProperty.UnsetValue))
                return Binding.DoNothing;

            var selectedItem = values[0];
            var treeViewInstallationOptions = values[1] as ObservableCollection<InstallationOptionGroupEntry>;

            // Null here returns null rather than DoNothing, clearing the target, for example when
            // nothing is selected or the second value is not an ObservableCollection of group
            // entries.
            if (selectedItem == null || treeViewInstallationOptions == null)
                return null;

            if (selectedItem is InstallationOptionGroupEntry)
                return selectedItem;

            var svmSelectItem = selectedItem as StringViewModel;
            if (svmSelectItem != null)
                return treeViewInstallationOptions.FirstOrDefault(s => s.IsChild(svmSelectItem));

            // Other items are matched by Children.Contains; if no group holds the item,
            // FirstOrDefault returns null.
            return treeViewInstallationOptions.FirstOrDefault(s => s.Children.Contains(selectedItem));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("Two-way binding not supported.");
        }
    }
}
