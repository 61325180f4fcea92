/*
 * Wraps a parameterless action as an ICommand for WPF bindings; the command parameter is ignored
 * and the command can always run.
 */
using System;
using System.Windows.Input;

namespace QuariVio.Commons
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;

        public RelayCommand(Action execute)
        {
            _execute = execute;
        }

        // Always executable, so the event is never raised.
        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }
}
