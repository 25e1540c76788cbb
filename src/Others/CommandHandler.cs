/*
 * Adapts a parameterless action and a guard to WPF's ICommand. Both CanExecute and Execute ignore
 * the command parameter.
 */
using System;
using System.Windows.Input;

namespace Skrypter.Others
{
    /// <summary>
    /// Runs an action that takes no parameter while canExecute answers true.
    /// </summary>
    public class CommandHandler : ICommand
    {
        private readonly Action _action;
        private readonly Func<bool> _canExecute;

        public CommandHandler(Action action, Func<bool> canExecute)
        {
            _action = action;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to CommandManager.RequerySuggested lets WPF re-ask CanExecute on its own
            // requeries, without this class raising the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute();
        }

        public void Execute(object parameter)
        {
            // Execute does not consult _canExecute; that check is left to the caller, such as a
            // bound button.
            _action();
        }
    }
}
