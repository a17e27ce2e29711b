/*
 * A consumable that adds a read-only action identifier string.
 */
namespace Shared.Client.Logic.Components.UserAction.Interfaces
{
    public interface IUserActionConsumable : IConsumable
    {
        string ActionIdentifier { get; }
    }
}
