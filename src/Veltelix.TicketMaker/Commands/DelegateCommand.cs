/*
 * Adapts a parameterless Action to ICommand: Execute ignores its parameter and calls the action,
 * CanExecute always returns true, and CanExecuteChanged keeps no handlers, so bound controls stay
 * enabled.
 */
using System;
using System.Windows.Input;

namespace Veltelix.TicketMaker.Commands
{
    /// <summary>
    /// Runs the given action; the command can always run.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _action;

        public DelegateCommand(Action action)
        {
            _action = action;
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _action();
        }
    }
}
