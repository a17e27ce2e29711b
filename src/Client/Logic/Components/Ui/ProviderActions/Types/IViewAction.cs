/*
 * A view action that can Respond and report one ErrorMessage.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions.Types
{
    using Ui.Types;

    public interface IViewAction
    {
        void Respond();

        ErrorMessage GetErrorMessage();
    }
}
