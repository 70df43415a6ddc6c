/*
 * Maps each FlowDescription value to a boolean chosen per case through settable properties, so
 * markup can declare which flows enable a control without writing code. Convert reads the bound
 * value, switches on it and returns the matching property; ConvertBack throws, so bindings must be
 * one-way.
 */
using Dormerio.Enums;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(FlowDescription), typeof(bool))]
    public class FlowDescriptionToBooleanConverter : IValueConverter
    {
        /// <summary>
        /// All flags start false until set in markup, so any flow left unset converts to false.
        /// </summary>
        public bool DefaultEnabled { get; set; }
        public bool RepairEnabled { get; set; }
        public bool ModifyEnabled { get; set; }
        public bool UpgradeEnabled { get; set; }
        public bool UninstallEnabled { get; set; }
        public bool UpgradeNewEnabled { get; set; }
        public bool UpgradeKeepEnabled { get; set; }
        public bool LayoutEnabled { get; set; }
        public bool SettingsSetupEnabled { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, unset or non-FlowDescription input returns Binding.DoNothing, keeping the
            // target's current value rather than forcing false.
            if (value == null || value == DependencyProperty.UnsetValue || value is FlowDescription == false)
                return Binding.DoNothing;

            var flowDescription = (FlowDescription)value;

            switch (flowDescription)
            {
                case FlowDescription.None:
                    return this.DefaultEnabled;
                case FlowDescription.Repair:
                    return this.RepairEnabled;
                case FlowDescription.Modify:
                    return this.ModifyEnabled;
                case FlowDescription.Upgrade:
                    return this.UpgradeEnabled;
                case FlowDescription.Uninstall:
                    return this.UninstallEnabled;
                case FlowDescription.UpgradeNew:
                    return this.UpgradeNewEnabled;
                case FlowDescription.UpgradeKeep:
                    return this.UpgradeKeepEnabled;
                case FlowDescription.Layout:
                    return this.LayoutEnabled;
                case FlowDescription.SettingsSetup:
                    return this.SettingsSetupEnabled;
                default:
                    break;
            }

            // Reached for any value without a case above, including an integer cast to
            // FlowDescription that matches no member; it falls back to DefaultEnabled, the same
            // flag used for None.
            return this.DefaultEnabled;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
