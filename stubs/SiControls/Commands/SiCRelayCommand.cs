// Stand-in for SiControls.Commands.SiCRelayCommand of the maker's WPF control library (not available):
// only the members BranoTor calls.
using System;
using System.Windows.Input;

namespace SiControls.Commands
{
    /// <summary>
    /// An ICommand that runs an action; the optional predicate decides whether it can run.
    /// </summary>
    public class SiCRelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;

        public SiCRelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        public SiCRelayCommand(Action<object> execute, Func<object, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        /// <summary>
        /// Runs the action if the command can execute with the parameter.
        /// </summary>
        public void Execute(object parameter)
        {
            if (CanExecute(parameter))
            {
                ExecuteHandler(parameter);
            }
        }

        /// <summary>
        /// Runs the action directly, without asking CanExecute.
        /// </summary>
        public void ExecuteHandler(object parameter)
        {
            _execute(parameter);
        }
    }
}
