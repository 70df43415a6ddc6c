using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Xml;

using Dormerio.Contracts;
using Dormerio.ViewModels;

namespace Dormerio.Helper
{
    /// <summary>
    /// The class for display declaration
    /// </summary>
    public static class Inline
    {
        /// <summary>
        ///  The formatted text property
        /// </summary>
        public static readonly DependencyProperty FormattedTextProperty = DependencyProperty.RegisterAttached(
            "FormattedText",
            typeof(string),
            typeof(Inline),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, ChangedFormattedTextHandler));

        /// <summary>
        /// The replacement
        /// </summary>
        private static string replacement = null;

        /// <summary>
        /// Sets the formatted text value
        /// </summary>
        /// <param name="dependencyObject">Dependency object</param>
        /// <param name="value">Value to set</param>
        public static void SetFormattedText(DependencyObject dependencyObject, string value)
        {
            dependencyObject.SetValue(FormattedTextProperty, value);
        }

        /// <summary>
        /// Gets the formatted text value
        /// </summary>
        /// <param name="dependencyObject">Dependency object</param>
        /// <returns>The value of formatted text</returns>
        public static string GetFormattedText(DependencyObject dependencyObject)
        {
            return (string)dependencyObject.GetValue(FormattedTextProperty);
        }

        /// <summary>
        /// Gets the replacement version
        /// </summary>
        /// <returns>Return the replacement version</returns>
        public static string GetReplacement()
        {
            // After the first lookup that finds a view model, the result is cached and returned
            // unchanged by later calls.
            if (replacement is null)
            {
                PreviousDormerioViewModel previousVersion = ServiceProvider.Current.GetService<PreviousDormerioViewModel>(ErrorAction.Null);
                if (previousVersion is null)
                {
                    // This fallback is not cached, so a later call can still pick up the view
                    // model once it is registered.
                    return "Dormerio 2020";
                }

                if (previousVersion.HasContent)
                {
                    replacement = previousVersion.DisplayName;
                    return replacement;
                }

                // Cached here, so a view model without content is not asked again.
                replacement = "Dormerio 2020";
                return replacement;
            }

            return replacement;
        }

        /// <summary>
        /// Event to handle changes in the Dependency property FormattedText
        /// </summary>
        /// <param name="d">DependencyObject which is holding the property</param>
        /// <param name="e">Event arguments</param>
        private static void ChangedFormattedTextHandler(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            TextBlock textblock = d as TextBlock;
            if (textblock is null)
            {
                return;
            }

            // A null new value is treated as empty text.
            string value = (string)e.NewValue ?? string.Empty;
            // The replacement happens before parsing, so a replacement name containing markup
            // characters is parsed as XAML too.
            string formattedText = value.Replace("Dormerio 2020", GetReplacement());
            // The Span with the WPF presentation namespace lets inline tags such as Bold or
            // LineBreak in the text parse; xml:space="preserve" keeps the spaces.
            string xaml = "<Span xml:space=\"preserve\" xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\">"
                              + formattedText
                              + "</Span>";
            // Cleared before parsing so the old content is gone whether or not the new text
            // parses.
            textblock.Inlines.Clear();
            using (XmlReader reader = XmlReader.Create(new StringReader(xaml)))
            {
                try
                {
                    var span = (Span)XamlReader.Load(reader);
                    textblock.Inlines.Add(span);
                }
                catch
                {
                    // On any parse error, such as an unescaped ampersand or less-than sign, the
                    // text is shown literally, tags included.
                    textblock.Inlines.Add(formattedText);
                }
            }
        }
    }
}
