using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui {
    /// <summary>
    /// Base for UI actions. State starts at WaitingForUserInput, and the per-state events are
    /// raised from the State setter.
    /// </summary>
    public abstract class Action : IAction {
        private ActionState _state;

        public event OnStateChangeDelegate OnStateChange;
        public event System.Action OnStateUpdated;
        public event OnActivateDelegate OnActivate;
        public event OnDeactivateDelegate OnDeactivate;
        public event OnUserInputDelegate OnUserInput;
        public event OnCancelDelegate OnCancel;

        public ActionState State {
            get => _state;
            private set {
                // OnStateChange fires on every assignment, even an unchanged one. OnStateUpdated
                // and OnUserInput fire only on a real change, so a second Submit raises nothing
                // more.
                OnStateChange?.Invoke(value);
                if (_state != value) {
                    _state = value;
                    OnStateUpdated?.Invoke();

                    if (_state == ActionState.UserInputReceived) {
                        OnUserInput?.Invoke();
                    }
                }
            }
        }
        
        public ErrorMessage ErrorMessage { get; set; }
        public ErrorMessage LogoutErrorMessage { get; set; }
        
        protected Action() => _state = ActionState.WaitingForUserInput;

        /// <summary>
        /// The list always holds exactly one element, and that element may be null.
        /// </summary>
        public virtual List<ErrorMessage> GetErrorMessages() => new List<ErrorMessage> {ErrorMessage};
        public virtual void RemoveErrorMessages() => ErrorMessage = null;

        public void Finish() => State = ActionState.Done;
        public void Activate() => OnActivate?.Invoke();
        public void Deactivate() => OnDeactivate?.Invoke();
        public void Submit() => State = ActionState.UserInputReceived;

        public void Cancel() {
            // State is set first so OnCancel handlers already see Cancelled.
            State = ActionState.Cancelled;
            OnCancel?.Invoke();
        }

        public void WaitForUserInput() => State = ActionState.WaitingForUserInput;
        /// <summary>
        /// Only OnCancel and OnUserInput are cleared; the other events stay subscribed.
        /// </summary>
        public void ResetEvents() {
            OnCancel = null;
            OnUserInput = null;
        }
    }
}
