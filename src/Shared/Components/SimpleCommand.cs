/*
 * Adapts two delegates to WPF's ICommand. The command parameter is ignored by both CanExecute and
 * Execute.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace MediaPlayer.Shared.Components
{
    public class SimpleCommand : ICommand
    {
        public Func<bool> CanExecuteDelegate { get; set; }

        public Action ExecuteDelegate { get; set; }

        /// <summary>
        /// With no CanExecuteDelegate set, the command is always enabled.
        /// </summary>
        [DebuggerStepThrough]
        public bool CanExecute(object parameter) => CanExecuteDelegate == null || CanExecuteDelegate();

        public event EventHandler CanExecuteChanged
        {
            // Forwarding to CommandManager.RequerySuggested lets WPF re-query CanExecute on its
            // own input and focus changes.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        [DebuggerStepThrough]
        public void Execute(object parameter) => ExecuteDelegate?.Invoke();
    }
}
