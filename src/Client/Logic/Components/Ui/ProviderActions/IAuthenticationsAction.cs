/*
 * A login action that adds a read-only RememberMe flag.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using Types;

    public interface IAuthenticationsAction : ILoginAction, IViewAction
    {
        bool RememberMe { get; }
    }
}
