/*
 * Creates a user interaction for a consumable with its ConsumableProperties. The caller passes an
 * IUserActionEndListener, whose UserActionFinished is the callback, and can remove any existing
 * interaction.
 */
namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    using Logic.Components.UserAction.Interfaces;
    using Logic.Components.UserAction.Types;

    public interface IUserActionEndListener
    {
        void UserActionFinished();
    }

    public interface IUserActionInteractionProvider
    {
        void CreateUserInteraction(IUserActionConsumable userActionConsumable,
            IUserActionEndListener userActionListener, ConsumableProperties props);

        void TryRemoveExisting();
    }
}
