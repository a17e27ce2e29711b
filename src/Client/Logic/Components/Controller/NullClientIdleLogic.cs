using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Used where inactivity detection is turned off. OnTrigger never fires.
    /// </summary>
    public class NullClientIdleLogic : IClientIdleLogic
    {
        public event TriggerDelegate OnTrigger;

        public void Process(Time currentTime)
        {
            // ignore
        }

        // this is for avoiding compiler warnings, but will never be called
        private void Dummy()
        {
            OnTrigger?.Invoke();
        }
    }
}
