/*
 * Picks a selected index for each FlowDescription from settable properties, letting a selector
 * follow the current flow. Convert returns the property for the bound value's case; ConvertBack
 * throws, so the binding must be one-way.
 */
using Dormerio.Enums;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(FlowDescription), typeof(int))]
    public class FlowDescriptionToSelectedIndexConverter : IValueConverter
    {
        /// <summary>
        /// Indices default to 0 when not set, so any flow left unset selects the first item.
        /// </summary>
        public int DefaultIndex { get; set; }
        public int RepairIndex { get; set; }
        public int ModifyIndex { get; set; }
        public int UpgradeIndex { get; set; }
        public int UninstallIndex { get; set; }
        public int UpgradeNewIndex { get; set; }
        public int UpgradeKeepIndex { get; set; }
        public int LayoutIndex { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Invalid input returns Binding.DoNothing, leaving the current selection as it is.
            if (value == null || value == DependencyProperty.UnsetValue || value is FlowDescription == false)
                return Binding.DoNothing;

            var flowDescription = (FlowDescription)value;

            switch (flowDescription)
            {
                case FlowDescription.None:
                    return DefaultIndex;
                case FlowDescription.Repair:
                    return RepairIndex;
                case FlowDescription.Modify:
                    return ModifyIndex;
                case FlowDescription.Upgrade:
                    return UpgradeIndex;
                case FlowDescription.Uninstall:
                    return UninstallIndex;
                case FlowDescription.UpgradeNew:
                    return UpgradeNewIndex;
                case FlowDescription.UpgradeKeep:
                    return UpgradeKeepIndex;
                case FlowDescription.Layout:
                    return LayoutIndex;
                default:
                    break;
            }

            // SettingsSetup has no case here, unlike the boolean and text converters, so it and
            // any unmatched value get DefaultIndex; for example, with DefaultIndex 2,
            // SettingsSetup selects index 2.
            return DefaultIndex;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
