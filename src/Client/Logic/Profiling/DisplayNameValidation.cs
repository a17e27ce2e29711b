/*
 * Checks a user-entered display name and, on success, returns a tidied copy with the ends trimmed
 * and runs of whitespace collapsed to one space.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using System.Text.RegularExpressions;

namespace Shared.Client.Logic.Profiling
{
    public static class DisplayNameValidation
    {
        public static bool Validate(string name, out string parsedName, out ErrorMessage errorMessage)
        {
            // On failure parsedName is still the raw input, so callers should use it only when
            // true is returned.
            parsedName = name;
            var displayNameTrimmed = name?.Trim();

            if (string.IsNullOrEmpty(displayNameTrimmed))
            {
                errorMessage = new ErrorMessage(DisplayMessages.DisplayNameNotEmpty);
                return false;
            }

            var validNameRegex = new Regex("^[\\w\\s-_.' ]*$");
            if (!validNameRegex.IsMatch(displayNameTrimmed))
            {
                errorMessage = new ErrorMessage(DisplayMessages.DisplayNameNoSpecialChar);
                return false;
            }

            // For example "  Ann   Lee " is trimmed to "Ann   Lee" and then becomes "Ann Lee".
            parsedName = Regex.Replace(displayNameTrimmed, @"\s\s+", " ");
            errorMessage = null;
            return true;
        }
    }
}
