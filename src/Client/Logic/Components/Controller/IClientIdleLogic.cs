/*
 * Idle logic driven by Process with the current Time; it raises OnTrigger to its subscribers.
 */
namespace Shared.Client.Logic.Components.Controller
{
    using Shared.Base.Types;


    public delegate void TriggerDelegate();

    public interface IClientIdleLogic
    {
        event TriggerDelegate OnTrigger;

        void Process(Time currentTime);
    }
}
