/*
 * Builds the data contract for the connected screen from a ModelData snapshot. GetContract maps
 * sites and app shortcuts directly and routes user actions through GetUserActionContracts, which
 * picks which actions to send and converts each with CreateContract. The profile part comes from
 * the shared action center with no view action. Converting an action also changes that action, so
 * building the contract has side effects.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public class ConnectedView
    {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public ConnectedView(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
        }

        /// <summary>
        /// Fills the common fields first, then each type check below overrides or adds fields; the
        /// checks are independent, so an action matching several types gets each block applied in
        /// order.
        /// </summary>
        private UserActionDataContract CreateContract(IUserAction action)
        {
            // Null errors are dropped before joining, so errors A, null, B become "A - B", and an
            // action with no errors gives an empty string.
            var actionForContract = new UserActionDataContract
            {
                Type = action.GetContractType(),
                Message = action.Message,
                Source = action.Source,
                ErrorMessage = string.Join(
                    " - ",
                    action
                        .GetErrorMessages()
                        .Where(err => err != null)
                        .Select(err => err.Message)
                ),
                Id = action.Id,
                Processing = action.Processing,
                Success = action.ShowSuccessfulCheck,
                Show = action.ShowFullscreen
            };
            // These are cleared only after their values are copied, so the fullscreen display is
            // sent once: a second contract built from the same action reports Show false unless
            // ShowFullscreen is set again.
            action.ShowFullscreen = false;
            action.ErrorMessage = null;
            if (action is RenewSamlTokenAction renewSamlAction)
            {
                actionForContract.ProviderName = renewSamlAction.Name;
            }

            if (action is EnterPasswordSamlAction enterPasswordSamlAction)
            {
                actionForContract.ProviderName = enterPasswordSamlAction.Name;
            }

            if (action is OtpAction otpAction)
            {
                // FIDO2 takes priority over Push, and only the plain code variant carries the
                // barcode and secret.
                if (otpAction.FIDO2)
                    actionForContract.Type = "mfa-fido2";
                else if (otpAction.Push)
                    actionForContract.Type = "mfa-push";
                else
                {
                    actionForContract.Type = "mfa-code";
                    actionForContract.Barcode = otpAction.Barcode;
                    actionForContract.Secret = otpAction.Secret;
                }
            }

            if (action is NewClientUpdateAction updateAction)
            {
                actionForContract.UpdateState = updateAction.UpdateState;
                // The link is copied only in the "show-link" state; every other state leaves
                // UpdateLink unset.
                if (updateAction.UpdateState == "show-link")
                {
                    actionForContract.UpdateLink = updateAction.UpdateLink;
                }
            }

            if (action is PasswordExpirationAction passwordAction)
            {
                if (System.DateTime.TryParse(passwordAction.ExpirationTimestamp,
                        null,
                        System.Globalization.DateTimeStyles.RoundtripKind,
                        out var expirationDate))
                {
                    // Rounds the remaining days up, so an expiry 2.3 days from now becomes "3"; if
                    // parsing fails, ExpirationDays stays unset and an error is logged.
                    actionForContract.ExpirationDays = System.Math
                        .Ceiling((expirationDate - System.DateTime.Now).TotalDays).ToString();
                }
                else
                {
                    Log.Error($"Could not parse datetime: {passwordAction.ExpirationTimestamp}");
                }
            }

            return actionForContract;
        }

        private List<UserActionDataContract> GetUserActionContracts(ModelData model)
        {
            var renewActions = model.UserActions
                .Where(action => action is IRenewUserAction)
                .ToList();
            // Pending renew actions hide all others: with a renew action and an update action
            // queued, only the renew action is converted, and the update action stays unchanged
            // for a later call.
            if (renewActions.Count > 0)
            {
                return renewActions.Select(CreateContract).ToList();
            }

            return model.UserActions.Select(CreateContract).ToList();
        }

        public ConnectedDataContract GetContract(ModelData model)
        {
            // The short name is the first three characters, so "Berlin" becomes "Ber" while "EU"
            // stays "EU".
            var sites = new List<SitesDataContract>(model.Sites
                .Select(site => new SitesDataContract
                {
                    Name = site.Name,
                    Connected = site.Connected,
                    ShortName = site.Name.Length > 3 ? site.Name.Substring(0, 3) : site.Name
                }));
            var userActions = GetUserActionContracts(model);
            // When AppShortcuts is null, the contract's AppShortcuts is null too rather than an
            // empty list.
            var appShortcuts = model.AppShortcuts?
                .Select(shortcut => new AppShortcutDataContract
                {
                    Id = shortcut.Id,
                    Name = shortcut.Name,
                    ColorCode = shortcut.IconColor,
                    IsAvailable = shortcut.IsAvailable
                })?.ToList();
            return new ConnectedDataContract
            {
                Sites = sites,
                UserActions = userActions,
                AppShortcuts = appShortcuts,
                Profile = EmpowerOutgoingContractLogic.CreateProfileContract(_empowerActionCenter, null)
            };
        }
    }
}
