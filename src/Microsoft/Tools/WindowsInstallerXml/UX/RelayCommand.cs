/*
 * Wraps a delegate pair as a WPF ICommand: Execute passes the parameter to the action, and
 * CanExecute asks the optional predicate.
 */
namespace Microsoft.Tools.WindowsInstallerXml.UX 
    {
    using System;
    using System.Windows.Input;

    public class RelayCommand : ICommand
        {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
            {
            }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
            {
            this.execute = execute;
            this.canExecute = canExecute;
            }

        public event EventHandler CanExecuteChanged
            {
            // Re-evaluation is tied to CommandManager.RequerySuggested, so WPF asks CanExecute
            // again when it suggests a requery, not when this command raises anything itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
            }

        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameter)
            {
            // Without a predicate, the command can always run.
            return (this.canExecute == null) || this.canExecute(parameter);
            }

        public void Execute(object parameter)
            {
            this.execute(parameter);
            }
        }
    }
