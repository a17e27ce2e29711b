/*
 * Adds a Processing flag to an action: SubmitWithProcessing sets it just before submitting, and it
 * returns to false once the action's state becomes Done or Cancelled. Each return to false raises
 * OnProcessingDone.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class ProcessingAction<TContract> : Action<TContract>, IProcessingAction
        where TContract : LiveActionContract
    {
        private bool _processing;

        internal override abstract TContract CreateContract();

        public event ProcessingDoneDelegate OnProcessingDone;

        public bool Processing
        {
            get => _processing;
            set
            {
                // The event fires on every assignment of false, even if already false; for
                // example, Done followed by Cancelled raises it twice.
                _processing = value;
                if (!_processing)
                {
                    OnProcessingDone?.Invoke();
                }
            }
        }

        protected ProcessingAction()
        {
            // Subscribed in the base constructor, so every derived action tracks its completion
            // without further setup.
            OnStateChange += HandleStateChanged;
        }

        private void HandleStateChanged(ActionState state)
        {
            if (state == ActionState.Done || state == ActionState.Cancelled)
            {
                Processing = false;
            }
        }

        protected void SubmitWithProcessing()
        {
            Processing = true;
            Submit();
        }
    }
}
