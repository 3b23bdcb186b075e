using System;
using System.Windows.Input;

namespace SpinnakerNET.GUI.WPFControls
{
    /// <summary>
    /// A command that runs an action, enabled while a condition holds. The control creates a new
    /// instance on every property read and refreshes button states with
    /// CommandManager.InvalidateRequerySuggested, so CanExecuteChanged is tied to
    /// CommandManager.RequerySuggested.
    /// </summary>
    internal class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute();
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}
