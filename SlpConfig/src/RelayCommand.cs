/*
 * A WPF ICommand that runs a parameterless action and asks an optional predicate whether it may
 * run; with no predicate it always can. CanExecuteChanged is forwarded to
 * CommandManager.RequerySuggested, so WPF re-queries the predicate on its own input events instead
 * of the command raising the event.
 */
using System;
using System.Windows.Input;

namespace SlpConfig
{
    public class RelayCommand : ICommand
    {
        private Action _execute;
        private Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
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
