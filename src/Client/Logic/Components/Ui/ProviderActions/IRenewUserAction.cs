/*
 * Renew prompt data: a name and an integer TimeLeft.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{

    public interface IRenewUserAction
    {
        string Name { get; }
        int TimeLeft { get; }
    }
}
