/*
 * Gives derived classes a PropertyChanged event, which they raise by calling OnPropertyChanged
 * with the name of the changed property.
 */
namespace Microsoft.Tools.WindowsInstallerXml.UX 
    {
    using System.ComponentModel;
    using System.Diagnostics;

    public abstract class PropertyNotifyBase : INotifyPropertyChanged
        {
        protected PropertyNotifyBase()
            {
            }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Because of the Conditional attribute, calls to this method are removed from builds that
        /// do not define DEBUG.
        /// </summary>
        [Conditional("DEBUG")]
        [DebuggerStepThrough]
        public void VerifyPropertyName(string propertyName)
            {
            // Verify that the property name matches a real,  
            // public, instance property on this object.  
            if (TypeDescriptor.GetProperties(this)[propertyName] == null)
                {
                }
            }

        protected virtual void OnPropertyChanged(string propertyName)
            {
            // Copying the delegate first keeps the null check and the call on the same handler
            // list if a handler is removed between them.
            PropertyChangedEventHandler handler = this.PropertyChanged;

            if (handler != null)
                {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
                }
            }
        }
    }
