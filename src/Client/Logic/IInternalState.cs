/*
 * Assembly-internal state-machine step. Each state reports its ConnectionStatus, processes with
 * the current Time and answers a transition request to another state with a bool.
 */
namespace Shared.Client.Logic
{
    using Shared.Client.Logic.Components.Ui;
    using Shared.Base.Types;

    internal interface IInternalState
    {
        ConnectionStatus ConnectionStatus { get; }

        bool DoTransition(IInternalState newState);
        void Process(Time currentTime);
    }
}
