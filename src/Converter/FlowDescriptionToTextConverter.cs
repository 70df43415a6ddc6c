/*
 * Supplies the display text for each FlowDescription from properties set in markup, so one binding
 * can relabel a control as the flow changes. The properties are typed object, so they can hold a
 * string or any other content. Convert switches on the bound value and returns the matching
 * property; ConvertBack throws, so the binding must be one-way.
 */
using Dormerio.Enums;
using Dormerio.Properties;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(FlowDescription), typeof(string))]
    public class FlowDescriptionToTextConverter : IValueConverter
    {
        /// <summary>
        /// Any text property left unset is null, and a flow mapped to it converts to null.
        /// </summary>
        public object DefaultText { get; set; }
        public object RepairText { get; set; }
        public object ModifyText { get; set; }
        public object UpgradeText { get; set; }
        public object UninstallText { get; set; }
        public object UpgradeNewText { get; set; }
        public object UpgradeKeepText { get; set; }
        public object LayoutText { get; set; }

        public object SettingsSetup { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, unset or non-FlowDescription input returns Binding.DoNothing so the target
            // keeps its current text.
            if (value == null || value == DependencyProperty.UnsetValue || value is FlowDescription == false)
                return Binding.DoNothing;

            var flowDescription = (FlowDescription)value;

            switch (flowDescription)
            {
                case FlowDescription.None:
                    return this.DefaultText;
                case FlowDescription.Repair:
                    return this.RepairText;
                case FlowDescription.Modify:
                    return this.ModifyText;
                case FlowDescription.Upgrade:
                    return this.UpgradeText;
                case FlowDescription.Uninstall:
                    return this.UninstallText;
                case FlowDescription.UpgradeNew:
                    return this.UpgradeNewText;
                case FlowDescription.UpgradeKeep:
                    return this.UpgradeKeepText;
                case FlowDescription.Layout:
                    return this.LayoutText;
                case FlowDescription.SettingsSetup:
                    return this.SettingsSetup;
                default:
                    break;
            }

            // Unmatched values fall back to DefaultText, the same text shown for None.
            return this.DefaultText;
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two way binding not supported.");
        }
    }
}
