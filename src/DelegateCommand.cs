using System;
using System.Windows.Input;

namespace CloudNotes
{
    /// <summary>
    /// This class allows delegating the commanding logic to methods passed as parameters, 
    /// and enables a View to bind commands to objects that are not part of the element tree.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public DelegateCommand(Action<object> executeAction) : this(executeAction, null) { }

        /// <summary>
        /// Constructor
        /// </summary>
        public DelegateCommand(Action<object> executeAction, Func<object, bool> canExecute)
        {
            // A missing action is rejected here, so Execute never needs a null check.
            if (executeAction == null)
            {
                throw new ArgumentNullException("executeAction");
            }

            this.executeAction = executeAction;
            this.canExecute = canExecute;
        }

        #endregion

        #region ICommand Members

        ///<summary>
        ///Defines the method that determines whether the command can execute in its current state.
        ///</summary>
        ///<param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        ///<returns>
        ///true if this command can be executed; otherwise, false.
        ///</returns>
        public bool CanExecute(object parameter)
        {
            bool result = true;
            // Copying the field first keeps the null check and the call on the same delegate.
            Func<object, bool> canExecuteHandler = this.canExecute;

            // With no predicate given, the command can always run.
            if (canExecuteHandler != null)
            {
                result = canExecuteHandler(parameter);
            }

            return result;
        }

        /// <summary>
        /// Occurs when changes occur that affect whether the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        public void RaiseCanExecuteChanged()
        {
            // A local copy keeps the event from turning null between the check and the call.
            EventHandler handler = this.CanExecuteChanged;

            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        ///<summary>
        ///Defines the method to be called when the command is invoked.
        ///</summary>
        ///<param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public void Execute(object parameter)
        {
            this.executeAction(parameter);
        }

        #endregion

        private Func<object, bool> canExecute;
        private Action<object> executeAction;
    }
}
