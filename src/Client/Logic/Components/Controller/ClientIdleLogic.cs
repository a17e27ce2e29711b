/*
 * Raises OnTrigger once when system idle time reaches the controller's inactivity limit. Each
 * Process call is gated by a timeout built with 5.0 and Normal behavior, and the whole check is
 * skipped when the limit is zero or less.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Timeout = Shared.Base.Types.Timeout;

namespace Shared.Client.Logic.Components.Controller
{
    public class ClientIdleLogic : IClientIdleLogic
    {
        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private bool _triggerSent;
        public event TriggerDelegate OnTrigger;
        private readonly Timeout _idleCheckTimeout = new Timeout((TimePassed)5.0, Timeout.Behavior.Normal);

        public ClientIdleLogic(ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        public void Process(Time currentTime)
        {
            if (_controllerApi.InactivityTimeoutMinutes <= 0 || !_idleCheckTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            // The minutes limit is multiplied by 60, so a limit of 10 requires SystemIdleTime of
            // at least 600.
            if (_systemInformationProvider.SystemIdleTime >= _controllerApi.InactivityTimeoutMinutes * 60 && !_triggerSent)
            {
                // Set before invoking and never cleared, so an instance fires OnTrigger at most
                // once.
                _triggerSent = true;
                OnTrigger?.Invoke();
            }
        }
    }
}
