/*
 * Adapts a parameterless action and an optional enable check to WPF's ICommand, ignoring the
 * command parameter in both.
 */
using System;
using System.Windows.Input;

namespace MediaPlayer.Win.Components
{
    public class DelegateCommand : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            // Change notification rides on CommandManager's global requery events, not on this
            // instance.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public Func<bool> CanExecuteFunc { get; set; }

        public Action CommandAction { get; set; }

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
