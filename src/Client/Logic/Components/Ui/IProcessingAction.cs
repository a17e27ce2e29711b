/*
 * Exposes a Processing flag, a Submit call, a settable ErrorMessage and an OnProcessingDone event.
 */
namespace Shared.Client.Logic.Components.Ui
{
    using Types;

    public delegate void ProcessingDoneDelegate();

    public interface IProcessingAction
    {
        event ProcessingDoneDelegate OnProcessingDone;

        bool Processing { get; }
        void Submit();
        ErrorMessage ErrorMessage { get; set; }
    }
}
