/*
 * Collects the controller address for login, either from user input or from service configuration.
 * Both paths normalize the raw text with UrlFormatter. The private Submit then keeps the raw text
 * for display, stores the normalized Uri in ControllerUrl and submits. CaFingerprint is cleared
 * whenever the user-facing form of the new URL differs from the current one, so a fingerprint
 * survives only a resubmission of the same controller. The contract built for the UI carries the
 * raw text, the saved-URL flag, the clear flag and the controller error text.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Url;
using Shared.Debug;
using System;
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class ControllerUrlLoginAction : LoginAction<LiveControllerUrlContract>
    {
        public string ControllerUrlDisplayString { get; set; }
        public ErrorMessage ControllerErrorMessage { get; set; }
        public bool ClearControllerUrl { get; set; }
        public bool HasSavedUrl { get; set; }
        public string CaFingerprint { get; set; }

        protected override void SubmitResponse(LiveControllerUrlContract contract)
        {
            Log.Trace("[FeedTask: controllerUrlAction]");
            Log.Debug($"controllerUrl '{contract.InputtedControllerUrl}'");
            var normalizedUrl = UrlFormatter.NormalizedControllerUrl(contract.InputtedControllerUrl);
            Submit(normalizedUrl, contract.InputtedControllerUrl, contract.ClearControllerUrl);
        }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // Merges the general and controller errors, leaving out any that are null or have an
            // empty message.
            return ErrorMessage.CreateErrorMessagesList(ErrorMessage, ControllerErrorMessage);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            var controllerAddress = configurationManager.ServiceControllerUrl;
            var normalizedUrl = UrlFormatter.NormalizedControllerUrl(controllerAddress);
            // The service path never asks for the saved URL to be cleared.
            Submit(normalizedUrl, controllerAddress, false);
        }

        private void Submit(Uri newControllerUrl, string inputtedString, bool clearControllerUrl)
        {
            // Compared before ControllerUrl is overwritten, so the old controller is still what
            // the new one is checked against.
            if (UrlFormatter.UserifyControllerUrl(ControllerUrl) !=
                UrlFormatter.UserifyControllerUrl(newControllerUrl))
            {
                CaFingerprint = null;
            }

            ControllerUrlDisplayString = inputtedString;
            ControllerUrl = newControllerUrl;
            ClearControllerUrl = clearControllerUrl;
            Submit();
        }

        protected override LiveControllerUrlContract CreateLoginContract()
        {
            Log.Debug("[Contract: controllerUrlAction]");
            return new LiveControllerUrlContract
            {
                InputtedControllerUrl = ControllerUrlDisplayString,
                SavedUrl = HasSavedUrl,
                ControllerUrlErrorMessage = ErrorMessage.HasError(ControllerErrorMessage)
                    ? ControllerErrorMessage.Message
                    : null,
                ClearControllerUrl = ClearControllerUrl
            };
        }
    }
}
