/*
 * Holds a global and a local error and picks one of them by preference.
 */
namespace Shared.Client.Logic.Components.Ui.Types
{
    public class UiError
    {
        public ErrorMessage GlobalError { get; set; }
        public ErrorMessage LocalError { get; set; }
        public string ExtraMessage { get; set; }

        public ErrorMessage IfLocalOtherwiseGlobalError()
        {
            // Falls back to GlobalError without checking it, so the result can itself be null or
            // empty.
            if (!ErrorMessage.HasError(LocalError))
            {
                return GlobalError;
            }
            return LocalError;
        }

        public ErrorMessage IfGlobalOtherwiseLocalError()
        {
            // The same fallback the other way: LocalError is returned unchecked when the global
            // one is empty.
            if (!ErrorMessage.HasError(GlobalError))
            {
                return LocalError;
            }
            return GlobalError;
        }
    }
}
