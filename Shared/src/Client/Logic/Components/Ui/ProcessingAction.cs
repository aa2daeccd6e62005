namespace Shared.Client.Logic.Components.Ui {
    public abstract class ProcessingAction : Action, IProcessingAction {
        private bool _processing;

        public event ProcessingDoneDelegate OnProcessingDone;

        public bool Processing {
            get => _processing;
            set {
                // OnProcessingDone fires on every false assignment, even when Processing was
                // already false.
                _processing = value;
                if (!_processing) OnProcessingDone?.Invoke();
            }
        }

        /// <summary>
        /// This hooks OnStateChange rather than OnStateUpdated, so repeating Done or Cancelled
        /// still clears Processing.
        /// </summary>
        protected ProcessingAction() => OnStateChange += HandleStateChanged;

        private void HandleStateChanged(ActionState state) {
            if (state == ActionState.Done || state == ActionState.Cancelled) Processing = false;
        }

        protected void SubmitWithProcessing() {
            Processing = true;
            Submit();
        }
    }
}
