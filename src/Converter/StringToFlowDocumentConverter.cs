/*
 * Loads the file whose path is the bound string into a new FlowDocument, reading .rtf files as RTF
 * and .txt files as plain text. Blank paths, missing files and other extensions give an empty
 * document, and read errors are logged at debug level rather than thrown, so the view receives a
 * document for any string input.
 */
using Dormerio.Contracts;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Documents;

namespace Dormerio.Converter
{
    [ValueConversion(typeof(string), typeof(FlowDocument))]
    public class StringToFlowDocumentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || ReferenceEquals(value, DependencyProperty.UnsetValue) || !(value is string))
                return Binding.DoNothing;

            var filePath = (string) value;
            var doc = new FlowDocument();

            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                return doc;

            try
            {
                // FileShare.Read lets other readers keep the file open while it is loaded.
                using (var fileStream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var txtRange = new TextRange(doc.ContentStart, doc.ContentEnd);
                    var format = DataFormats.StringFormat;

                    // The extension match is case-sensitive, so a file ending in .RTF returns the
                    // empty document.
                    switch (Path.GetExtension(filePath))
                    {
                        case ".rtf":
                            format = DataFormats.Rtf;
                            break;
                        case ".txt":
                            format = DataFormats.Text;
                            break;
                        default:
                            return doc;
                    }

                    txtRange.Load(fileStream, format);
                }
            }
            catch (Exception ex)
            {
                // The null-conditional call skips logging when no logging service is returned.
                var service = ServiceProvider.Current.GetService<ILoggingService>(ErrorAction.Null);
                service?.Log(LogLevel.Debug, ex.ToString());
            }

            return doc;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException("Two-way binding not supported.");
        }
    }
}
