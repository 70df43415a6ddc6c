/*
 * Typed form of the ICommand wrapper that casts the object parameter to TU before calling the
 * action or the predicate.
 */
namespace Microsoft.Tools.WindowsInstallerXml.UX 
    {
    using System;
    using System.Windows.Input;

    public class RelayCommand<TU> : ICommand
        {
        private readonly Action<TU> execute;
        private readonly Predicate<TU> canExecute;

        public RelayCommand(Action<TU> execute)
            : this(execute, null)
            {
            }

        public RelayCommand(Action<TU> execute, Predicate<TU> canExecute)
            {
            this.execute = execute;
            this.canExecute = canExecute;
            }

        public event EventHandler CanExecuteChanged
            {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
            }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
            {
            // The cast throws for a parameter of another type, and a null parameter throws when TU
            // is a non-nullable value type.
            return (this.canExecute == null) || this.canExecute((TU)parameter);
            }

        public void Execute(object parameter)
            {
            this.execute((TU)parameter);
            }
        }
    }
