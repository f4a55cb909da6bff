using System;
using System.Threading;
using System.Windows.Input;

namespace Mvvm.Commands
{
    /// <summary>
    /// A command that runs an action, enabled while the optional condition holds. Bound controls
    /// ask the condition again when RaiseCanExecuteChanged is called.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;
        private EventHandler _canExecuteChanged;
        private SynchronizationContext _subscribersContext;

        public DelegateCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        /// <summary>
        /// Handlers are called through the context they subscribed from, so that a raise from the
        /// engine's thread reaches bound controls on their own thread.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add
            {
                _subscribersContext = SynchronizationContext.Current;
                _canExecuteChanged += value;
            }
            remove => _canExecuteChanged -= value;
        }

        public bool CanExecute(object parameter) => _canExecute == null || _canExecute();

        public void Execute(object parameter) => _execute();

        public void RaiseCanExecuteChanged()
        {
            SendOrPostCallback raise = _ => _canExecuteChanged?.Invoke(this, EventArgs.Empty);
            if (_subscribersContext == null)
            {
                raise(null);
            }
            else
            {
                _subscribersContext.Post(raise, null);
            }
        }
    }
}
