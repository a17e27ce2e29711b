/*
 * Accepts an IConsumable through Consume.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IRemedyConsumer
    {
        void Consume(IConsumable consumable);
    }
}
