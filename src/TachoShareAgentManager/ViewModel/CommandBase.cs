/*
 * Implements ICommand over delegates. If the can-execute function is null, the command is always
 * enabled. CanExecuteChanged forwards subscriptions to CommandManager.RequerySuggested, so WPF
 * re-queries on its own input events and the class never raises the event itself.
 */
using System;
using System.Windows.Input;

namespace TachoShareAgentManager.ViewModel
{
    class CommandBase : ICommand
    {
        private Action<object> execAction;
        private Func<object, Boolean> canExecFunc;

        public CommandBase(Action<object> execAction)
        {
            this.execAction = execAction;
            this.canExecFunc = null;
        }

        public CommandBase(Action<object> execAction, Func<object, Boolean> canExecFunc)
        {
            this.execAction = execAction;
            this.canExecFunc = canExecFunc;
        }

        public bool CanExecute(object parameter)
        {
            // A null canExecFunc counts as enabled for every parameter.
            return canExecFunc == null || canExecFunc(parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // If execAction is null, Execute does nothing instead of throwing.
            if (execAction != null)
                execAction(parameter);
        }
    }
}
