/*
 * Logged-in state that turns site reachability into a ConnectionStatus on each Process tick, after
 * BusinessLogic has run its sub-logic. It starts as Connecting and becomes Connected once the
 * logic is idle and all sites are up. When that stops holding, it falls back to Connecting with a
 * running timeout, and after expiry it settles on PartiallyConnected or Disconnected.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    class LoggedInState : InternalState
    {
        private Timeout _connectingTimeout = null;

        /// <summary>
        /// Status from the previous tick; it is compared with the new one so that a refresh happens
        /// only on a change.
        /// </summary>
        private ConnectionStatus _prevConnectedSitesStatus = ConnectionStatus.Connecting;


        public LoggedInState(BusinessLogic businessLogic, int connectingTimeout)
            : base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState || newState is DisconnectingState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSubLogic(currentTime);

            ConnectionStatus currConnect = _prevConnectedSitesStatus;
            BusinessLogic.ConnectedSitesStatus sitesStatus = BusinessLogic.GetConnectedSites();
            if (this.BusinessLogic.Status == LogicStatus.Idle &&
                sitesStatus == BusinessLogic.ConnectedSitesStatus.All)
            {
                currConnect = ConnectionStatus.Connected;
                _connectingTimeout.Reset();
            }
            else if (_prevConnectedSitesStatus == ConnectionStatus.Connected)
            {
                currConnect = ConnectionStatus.Connecting;
                // Started only on the tick that leaves Connected, so later ticks that are still
                // connecting keep the same deadline.
                _connectingTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            }
            else if (_connectingTimeout.HasTimedOut(currentTime))
            {
                _connectingTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                // Example: Connected, then one site drops. That tick yields Connecting and starts
                // the timeout, and later ticks keep Connecting until HasTimedOut. Then
                // PartiallyConnected results if some sites are still up, or Disconnected if none
                // are.
                currConnect = sitesStatus == BusinessLogic.ConnectedSitesStatus.None
                              ? ConnectionStatus.Disconnected
                              : ConnectionStatus.PartiallyConnected;
            }

            if (currConnect != _prevConnectedSitesStatus)
            {
                this.ConnectionStatus = currConnect;
                BusinessLogic.RefreshConnectionStatus();
            }
            _prevConnectedSitesStatus = currConnect;
        }

        /// <summary>
        /// Replaces the timeout with a new one in Normal behavior and returns both the exposed and
        /// the previous status to Connecting, so the next Process starts from the same point as a
        /// fresh state.
        /// </summary>
        public void ResetTimeout(int connectingTimeout)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
            ConnectionStatus = ConnectionStatus.Connecting;
            _prevConnectedSitesStatus = ConnectionStatus.Connecting;
        }

        public override string ToString()
        {
            return "loggedin";
        }
    }
}
