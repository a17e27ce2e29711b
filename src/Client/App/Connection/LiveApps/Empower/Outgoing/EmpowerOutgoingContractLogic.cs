/*
 * Keeps a model of the app's state and pushes it to the app as a set-model contract whenever the
 * action center reports a change. Each subscribed event updates one part of the model, or replaces
 * the whole model for OnSendCurrentState, and then calls SendModel. SendModel refreshes the view
 * from the action center, builds the contract and sends it only if its JSON differs from the last
 * one sent. The static CreateProfileContract derives profile data and verification flags from the
 * profile settings and a view action. Dispose removes the same seven handlers the constructor
 * attached.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Profiling;
using Shared.Client.Resources;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Utility.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing
{
    public class EmpowerOutgoingContractLogic : IDisposable
    {
        private readonly EmpowerActionCenter _empowerActionCenter;
        private readonly EmpowerContractSender _contractSender;
        private readonly ViewContractParser _viewContractParser;

        /// <summary>
        /// Changed in place by each handler, or replaced whole by HandleSendState, before SendModel
        /// reads it under _modelLock.
        /// </summary>
        private ModelData _appModel;
        /// <summary>
        /// Null until the first send, so the first contract never matches it and is always sent;
        /// after that it holds the last contract handed to the sender.
        /// </summary>
        private SetModelContract _lastSetModelContract;
        private readonly object _modelLock = new object();

        public EmpowerOutgoingContractLogic(EmpowerActionCenter empowerActionCenter, EmpowerContractSender contractSender)
        {
            // Must exist before the settings copy below writes into it.
            _appModel = ModelData.CreateDefault();

            _empowerActionCenter = empowerActionCenter;
            _contractSender = contractSender;
            _viewContractParser = new ViewContractParser(_empowerActionCenter);
            _appModel.AppSettings = empowerActionCenter.AppSettings;

            _empowerActionCenter.OnUserActionsUpdated += HandleUpdatedUserActions;
            _empowerActionCenter.OnCurrentViewUpdated += HandleUpdatedView;
            _empowerActionCenter.OnViewActionUpdated += HandleUpdatedViewAction;
            _empowerActionCenter.OnSitesUpdated += HandleUpdatedSites;
            _empowerActionCenter.OnAppShortcutsUpdated += HandleUpdatedAppShortcuts;
            _empowerActionCenter.OnSettingsUpdated += HandleUpdatedSettings;

            _empowerActionCenter.OnSendCurrentState += HandleSendState;
        }

        public void Dispose()
        {
            _empowerActionCenter.OnUserActionsUpdated -= HandleUpdatedUserActions;
            _empowerActionCenter.OnCurrentViewUpdated -= HandleUpdatedView;
            _empowerActionCenter.OnViewActionUpdated -= HandleUpdatedViewAction;
            _empowerActionCenter.OnSitesUpdated -= HandleUpdatedSites;
            _empowerActionCenter.OnAppShortcutsUpdated -= HandleUpdatedAppShortcuts;
            _empowerActionCenter.OnSettingsUpdated -= HandleUpdatedSettings;
            _empowerActionCenter.OnSendCurrentState -= HandleSendState;
        }

        /// <summary>
        /// Replaces the whole model, so lists and settings from earlier events give way to those in
        /// the passed model. The view is still reset from the action center when sending.
        /// </summary>
        private void HandleSendState(ModelData model)
        {
            _appModel = model;
            SendModel();
        }

        /// <summary>
        /// SendModel overwrites this with the action center's CurrentView, so the view sent is the
        /// center's, not this argument.
        /// </summary>
        private void HandleUpdatedView(string view)
        {
            _appModel.View = view;
            SendModel();
        }

        /// <summary>
        /// Only display name and onboarding OTP view actions cause a send. The action is not stored
        /// here, because SendModel reads it from the action center.
        /// </summary>
        private void HandleUpdatedViewAction(IViewAction viewAction)
        {
            if (!(viewAction is SetDisplayNameAction) && !(viewAction is OnBoardingOtpAction))
            {
                return;
            }

            SendModel();
        }

        private void HandleUpdatedUserActions(List<IUserAction> userActions)
        {
            _appModel.UserActions = userActions;
            SendModel();
        }

        private void HandleUpdatedSites(List<Site> sites)
        {
            _appModel.Sites = sites;
            SendModel();
        }

        private void HandleUpdatedAppShortcuts(List<AppShortcut> appShortcuts)
        {
            _appModel.AppShortcuts = appShortcuts;
            SendModel();
        }

        private void HandleUpdatedSettings(AppSettings appSettings)
        {
            _appModel.AppSettings = appSettings;
            SendModel();
        }

        private void SendModel()
        {
            // The contract is built, compared and sent under one lock, so two callers cannot both
            // send the same model, nor one send a model older than the last one sent.
            lock (_modelLock)
            {
                // View and view action are read at send time, so the contract shows the action
                // center's current state even if the event carried an older value.
                _appModel.View = _empowerActionCenter.CurrentView;
                var viewAction = _empowerActionCenter.ViewAction;
                var appModelContract = CreateAppModel(viewAction, _appModel);

                // A contract whose JSON matches the last one sent is dropped. For example, a
                // settings event with unchanged AutoStart and ClientType and the same view data
                // sends nothing.
                if (CompareJson(appModelContract, _lastSetModelContract))
                {
                    return;
                }

                // Recorded before SendSetModel runs, so if sending throws, the contract still
                // counts as sent and an identical one is skipped next time.
                _lastSetModelContract = appModelContract;
                _contractSender.SendSetModel(appModelContract);
            }
        }

        /// <summary>
        /// The same reference, including both null, counts as equal, and a single null counts as
        /// different. Otherwise the serialized JSON strings decide, so separate instances with the
        /// same content match.
        /// </summary>
        private static bool CompareJson(SetModelContract contract, SetModelContract otherContract)
        {
            if (contract == otherContract)
            {
                return true;
            }

            if (contract == null || otherContract == null)
            {
                return false;
            }

            var contractJson = Serializer.ToJson(contract);
            var otherContractJson = Serializer.ToJson(otherContract);

            return contractJson == otherContractJson;
        }

        /// <summary>
        /// Settings come from the passed model, while ringfence state and tun service settings are
        /// read from the action center. RingfenceEnabled is true for any rule count above zero: 3
        /// gives true and 0 gives false.
        /// </summary>
        private SetModelContract CreateAppModel(IViewAction viewAction, ModelData model)
        {
            var appSettingsContract = new AppSettingsDataContract
            {
                AutoStart = model.AppSettings.AutoStart,
                ClientType = model.AppSettings.ClientType.ToString(),
                RingfenceEnabled = _empowerActionCenter.RingfenceRules.Count > 0
            };

            var appModelContract = new SetModelContract
            {
                View = model.View,
                AppSettings = appSettingsContract,
                TunServiceSettings = _empowerActionCenter.TunServiceSettings,
                ViewData = _viewContractParser.GetViewData(viewAction, model)
            };

            return appModelContract;
        }

        public static ProfileContract CreateProfileContract(EmpowerActionCenter empowerActionCenter, IViewAction viewAction = null)
        {
            TrustCertificateContract trustCertificateContract = null;
            var clientProfile = empowerActionCenter.AppSettings.Profile;
            // Only the host of the controller URL is sent, and null when that URL is null.
            var server = clientProfile.ControllerUrl?.Host;

            var identityProviderContract = GetIdpSetting(empowerActionCenter);

            if (viewAction != null)
            {
                if (viewAction is TrustCertificateAction trustCertificateAction)
                {
                    trustCertificateContract = trustCertificateAction.CreateEmpowerContract();
                }
            }
            var configExists = empowerActionCenter.AppSettings.Profile.ConfigExists();

            // assume verified if we have auth action a config already exists
            var idpVerified = viewAction is IAuthenticationsAction && configExists;

            // or if we pass trust certificate and have valid idp selected
            var certificateVerified = idpVerified || viewAction is IdentityProviderLoginAction;

            // assume verified if we pass trust cert or greater, i.e everything after
            var serverVerified = certificateVerified || viewAction is TrustCertificateAction;

            // Worked cases: a TrustCertificateAction marks only the server as verified, and an
            // IdentityProviderLoginAction marks server and certificate. An IAuthenticationsAction
            // marks all three when a config exists and none otherwise. A null view action marks
            // none and leaves Certificate null.
            var contract = new ProfileContract
            {
                IsCreated = clientProfile.Created,
                DisplayName = clientProfile.DisplayName,
                Certificate = trustCertificateContract,
                IdentityProvider = identityProviderContract,
                Server = server,

                ServerVerified = serverVerified,
                CertificateVerified = certificateVerified,
                IdpVerified = idpVerified
            };

            return contract;
        }

        /// <summary>
        /// Providers and DefaultProvider are null when the profile has no provider list.
        /// DefaultProvider names the first provider whose Default flag is set, or is null when none
        /// has it.
        /// </summary>
        private static IdentityProviderContract GetIdpSetting(EmpowerActionCenter empowerActionCenter)
        {
            var identityProviders = empowerActionCenter.AppSettings.Profile.Providers;
            var providers = identityProviders?.Select(p => p.GetName()).ToArray();
            var selectedProvider = empowerActionCenter.AppSettings.Profile.SelectedProvider;

            var identityProviderContract = new IdentityProviderContract
            {
                Providers = providers,
                SelectedProvider = selectedProvider?.GetName(),
                DefaultProvider = identityProviders?.Find(p => p.Default)?.GetName()
            };

            return identityProviderContract;
        }
    }
}
