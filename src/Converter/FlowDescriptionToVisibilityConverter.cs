/*
 * Chooses a Visibility for each FlowDescription from properties set in markup, so one converter
 * instance can show or hide an element per flow. Convert switches on the bound value and returns
 * the matching property; ConvertBack throws, so bindings must be one-way.
 */
using Dormerio.Enums;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(FlowDescription), typeof(Visibility))]
    public class FlowDescriptionToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// Visibility.Visible is the enum's zero value, so every property left unset yields
        /// Visible, not Collapsed.
        /// </summary>
        public Visibility DefaultVisibility { get; set; }
        public Visibility RepairVisibility { get; set; }
        public Visibility ModifyVisibility { get; set; }
        public Visibility UpgradeVisibility { get; set; }
        public Visibility UninstallVisibility { get; set; }
        public Visibility UpgradeNewVisibility { get; set; }
        public Visibility UpgradeKeepVisibility { get; set; }
        public Visibility LayoutVisibility { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Null, unset or non-FlowDescription input returns Binding.DoNothing and leaves the
            // element's visibility unchanged.
            if (value == null || value == DependencyProperty.UnsetValue || value is FlowDescription == false)
                return Binding.DoNothing;

            var flowDescription = (FlowDescription)value;

            switch (flowDescription)
            {
                case FlowDescription.None:
                    return DefaultVisibility;
                case FlowDescription.Repair:
                    return RepairVisibility;
                case FlowDescription.Modify:
                    return ModifyVisibility;
                case FlowDescription.Upgrade:
                    return UpgradeVisibility;
                case FlowDescription.Uninstall:
                    return UninstallVisibility;
                case FlowDescription.UpgradeNew:
                    return UpgradeNewVisibility;
                case FlowDescription.UpgradeKeep:
                    return UpgradeKeepVisibility;
                case FlowDescription.Layout:
                    return LayoutVisibility;
                default:
                    break;
            }

            // SettingsSetup has no case here, so it shares DefaultVisibility with None and any
            // unmatched value; for example, setting only DefaultVisibility to Collapsed hides the
            // element in the SettingsSetup flow as well.
            return DefaultVisibility;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
