/*
 * A user action with a settable Id and Source, flags for processing, changed, success check and
 * fullscreen, and a read-only Message. GetContractType returns its contract type as a string.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public interface IUserAction : IAction
    {
        string Id { get; set; }

        bool Processing { get; set; }
        
        bool Changed { get; set; }
        
        bool ShowSuccessfulCheck { get; set; }
        
        string Message { get; }
        
        string Source { get; set; }
        
        string GetContractType();

        bool ShowFullscreen { get; set; }
    }
}
