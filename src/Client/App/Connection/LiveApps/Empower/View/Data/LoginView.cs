/*
 * Builds the data contract for the login and onboarding screens from the current view action and
 * the stored profile. GetContract fills four parts (onboarding flags, profile, login view and MFA
 * fields), each from the same action. The login view's type comes from the action's concrete type,
 * or, for any other action including null, from the provider selected in the stored profile.
 * Helpers that need a specific action type return false, null or empty strings when the action
 * does not match.
 */
using System;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.IdentityProviders;
using CertificateProvider = Shared.Client.Logic.IdentityProviders.CertificateProvider;
using CredentialProvider = Shared.Client.Logic.IdentityProviders.CredentialProvider;
using SamlProvider = Shared.Client.Logic.IdentityProviders.SamlProvider;

namespace Shared.Client.App.Connection.LiveApps.Empower.View.Data
{
    public class LoginView
    {
        private readonly EmpowerActionCenter _empowerActionCenter;

        public LoginView(EmpowerActionCenter empowerActionCenter)
        {
            _empowerActionCenter = empowerActionCenter;
        }

        public class ViewType
        {
            public string Value { get; set; }

            private ViewType(string value)
            {
                Value = value;
            }

            /// <summary>
            /// Each property returns a new instance on every access, so two ViewType values are
            /// never reference-equal; compare them through Value, as IsLoginView does.
            /// </summary>
            public static ViewType Onboarding => new ViewType("onboarding");
            public static ViewType DisplayName => new ViewType("display-name");
            public static ViewType Credentials => new ViewType("credentials");
            public static ViewType Saml => new ViewType("saml");
            public static ViewType Certificate => new ViewType("certificate");
            public static ViewType MfaFido2 => new ViewType("mfa-fido2");
            public static ViewType MfaPush => new ViewType("mfa-push");
            public static ViewType MfaCode => new ViewType("mfa-code");

            /// <summary>
            /// True for every type except "onboarding", compared by its string value.
            /// </summary>
            public bool IsLoginView()
            {
                return Value != Onboarding.Value;
            }
        }

        private OnboardingContract CreateOnboardingContract(IViewAction viewAction)
        {
            var userApproval = viewAction is UserApprovalAction is false;
            // Every existence flag is read from the stored profile at call time, not from the
            // action.
            var profile = _empowerActionCenter.AppSettings.Profile;
            return new OnboardingContract
            {
                UserApproval = userApproval,
                ConfigExists = profile.ConfigExists(),
                ProfileExists = profile.CompleteProfileExists(),
                SomeConfigExists = profile.SomeConfigExists(),
                DisplayNameExists = profile.DisplayNameExists()
            };
        }

        /// <summary>
        /// Combines the resolved view type with per-field values from the action; each getter below
        /// returns its neutral value when the action lacks the interface it needs.
        /// </summary>
        private LoginViewContract CreateLoginContract(IViewAction viewAction)
        {
            var type = ViewFromAction(viewAction).Value;

            return new LoginViewContract
            {
                RememberMe = GetRememberMe(viewAction),
                Type = type,
                CertificateLogin = GetCertificateLogin(viewAction),
                ExternalProcessing = GetExternalProcessing(viewAction),
                ExternalErrorMessage = GetExternalErrorMessage(viewAction),
                LogoutMessage = GetLogoutMessage(viewAction)
            };
        }

        private static bool GetRememberMe(IViewAction viewAction)
        {
            // The negated pattern returns early for null or non-matching actions, so
            // authenticationAction is definitely assigned when RememberMe is read.
            if (viewAction is IAuthenticationsAction authenticationAction is false)
            {
                return false;
            }

            return authenticationAction.RememberMe;
        }

        private static string GetLogoutMessage(IViewAction viewAction)
        {
            if (viewAction is ILoginAction loginWithErrorMessageAction is false)
            {
                return null;
            }

            // A null LogoutErrorMessage yields null rather than throwing.
            return loginWithErrorMessageAction.LogoutErrorMessage?.Message;
        }

        private static bool GetExternalProcessing(IViewAction viewAction)
        {
            if (viewAction is IProcessingAction processingAction is false)
            {
                return false;
            }

            return processingAction.Processing;
        }

        private static string GetExternalErrorMessage(IViewAction viewAction)
        {
            if (viewAction is ILoginAction loginWithErrorMessageAction)
            {
                return loginWithErrorMessageAction.ErrorMessage?.Message;
            }

            return null;
        }

        /// <summary>
        /// Checks the action's concrete type in order and returns at the first match; an action
        /// type not listed here, or a null action, is resolved from the stored profile's selected
        /// provider.
        /// </summary>
        private ViewType ViewFromAction(IViewAction viewAction)
        {
            switch (viewAction)
            {
                case SetDisplayNameAction _:
                    return ViewType.DisplayName;
                case UserApprovalAction _:
                    return ViewType.Onboarding;
                case SamlLoginAction _:
                    return ViewType.Saml;
                case CredentialsLoginAction _:
                    return ViewType.Credentials;
                case CertificateLoginAction _:
                    return ViewType.Certificate;
                // FIDO2 wins over Push, and an OTP action with neither flag shows the code entry
                // view.
                case OnBoardingOtpAction otpAction:
                    if (otpAction.FIDO2)
                        return ViewType.MfaFido2;
                    else if (otpAction.Push)
                        return ViewType.MfaPush;
                    return ViewType.MfaCode;
                default:
                    var provider = _empowerActionCenter.AppSettings.Profile.SelectedProvider;
                    return ViewFromStoredConfig(provider);
            }
        }

        /// <summary>
        /// A null provider, or any provider type not listed, falls back to the onboarding view.
        /// </summary>
        private ViewType ViewFromStoredConfig(IdentityProvider provider)
        {
            switch (provider)
            {
                case CredentialProvider _:
                    return ViewType.Credentials;
                case CertificateProvider _:
                    return ViewType.Certificate;
                case SamlProvider _:
                    return ViewType.Saml;
                default:
                    return ViewType.Onboarding;
            }
        }

        /// <summary>
        /// Returns null for any action other than a certificate login; otherwise it lists every
        /// offered certificate with its Id as thumbprint and leaves the selected thumbprint null
        /// when none is selected.
        /// </summary>
        private static CertificateLoginContract GetCertificateLogin(IViewAction viewAction)
        {
            if (viewAction is CertificateLoginAction certLoginAction)
            {
                return new CertificateLoginContract
                {
                    Certificates = certLoginAction.Certificates.Select(cert => new CertificateContract
                    {
                        Name = cert.Name,
                        Thumbprint = cert.Id
                    }).ToList(),
                    SelectedCertificateThumbprint = certLoginAction.SelectedCertificate?.Id
                };
            }

            return null;
        }

        /// <summary>
        /// Fields start as empty strings, so any action other than an onboarding OTP action
        /// produces an MFA contract with empty values instead of a null contract.
        /// </summary>
        private static MfaContract CreateMfaContract(IViewAction viewAction)
        {
            var message = "";
            var barcode = "";
            var secret = "";
            if (viewAction is OnBoardingOtpAction otpAction)
            {
                message = otpAction.Message;
                barcode = otpAction.Barcode;
                secret = otpAction.Secret;
            }

            return new MfaContract
            {
                OtpBarcode = barcode,
                OtpMessage = message,
                OtpSecret = secret
            };
        }

        /// <summary>
        /// All four parts are built on every call whatever the action, so the UI receives
        /// onboarding, profile, login and MFA data together.
        /// </summary>
        public LoginDataContract GetContract(IViewAction viewAction)
        {
            return new LoginDataContract
            {
                Onboarding = CreateOnboardingContract(viewAction),
                Profile = EmpowerOutgoingContractLogic.CreateProfileContract(_empowerActionCenter, viewAction),
                LoginView = CreateLoginContract(viewAction),
                Mfa = CreateMfaContract(viewAction)
            };
        }
    }
}
