using System;
using System.Windows.Input;

namespace Veltelix.Booking.Core.Helpers
{
    /// <summary>
    /// Runs CommandAction; with no CanExecuteFunc the command can always run. WPF asks CanExecute
    /// again on each requery (focus, input, a window opening or closing).
    /// </summary>
    public class DelegateCommand : ICommand
    {
        public Func<bool> CanExecuteFunc { get; set; }

        public Action CommandAction { get; set; }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return CanExecuteFunc == null || CanExecuteFunc();
        }

        public void Execute(object parameter)
        {
            CommandAction();
        }
    }
}
