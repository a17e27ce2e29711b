/*
 * Supplies localized user-facing text for the client by mapping fixed message keys to strings in
 * an embedded locale bundle. DisplayMessages exposes each message as a property that asks
 * I18NHelper for its key. I18NHelper loads the bundle once, on the first lookup or language
 * change, and reads from the dictionary of the current language. The shared static state is the
 * loaded bundle and the current language code, which starts as "en". Callers may call
 * SetLanguageFromLocale at any time, and later property reads return text in the new language.
 */
using Shared.Utility.Json;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Shared.Client.Resources
{
    /// <summary>
    /// Each property getter calls Localize on every read rather than caching the result, so text
    /// always follows the language current at the moment it is read.
    /// </summary>
    public static class DisplayMessages
    {
        /// <summary>
        /// Translates a reason code received as a string into display text. Only the exact,
        /// case-sensitive value "reauthenticationTimeout" is recognized.
        /// </summary>
        public static string ParseReason(string reason)
        {
            if (reason == "reauthenticationTimeout")
            {
                return LogoutUserTimedOut;
            }

            // Any other reason, including null, gives null. A recognized reason whose key is
            // missing from the bundle gives "" instead, so callers can tell the two cases apart.
            return null;
        }
	
		/// <summary>
		/// A missing key yields an empty string, not the key itself, so a typo in any of these key
		/// literals shows up as blank text.
		/// </summary>
		internal static string CredentialsFailed => I18NHelper.Localize("AuthenticationDisplayMessages.AuthenticationFailed");
        internal static string CertificateFailed => I18NHelper.Localize("CertificateAuthenticationDisplayMessages.AuthenticationFailed");
        internal static string SamlFailed => I18NHelper.Localize("SamlAuthenticationDisplayMessages.AuthenticationFailed");
        internal static string ApiIncompatibleError => I18NHelper.Localize("DisplayMessages.ApiIncompatibleError");
        internal static string CertificateNotAcceptedError => I18NHelper.Localize("DisplayMessages.CertificateNotAcceptedError");
        internal static string ControllerConnectionError => I18NHelper.Localize("DisplayMessages.ControllerConnectionError");
        internal static string CouldNotEstablishConnection => I18NHelper.Localize("DisplayMessages.CouldNotEstablishConnection");
        internal static string InternalError => I18NHelper.Localize("DisplayMessages.InternalError");
        public static string InvalidCertificateError => I18NHelper.Localize("DisplayMessages.InvalidCertificateError");
        internal static string InvalidIdentityProvider => I18NHelper.Localize("DisplayMessages.InvalidIdentityProvider");
        internal static string InvalidControllerUrl => I18NHelper.Localize("DisplayMessages.InvalidControllerUrl");
        internal static string NotAController => I18NHelper.Localize("DisplayMessages.NotAController");
        internal static string MissingIpV6Brackets => I18NHelper.Localize("DisplayMessages.MissingIpV6Brackets");
        internal static string LicenseError => I18NHelper.Localize("DisplayMessages.LicenseError");
        internal static string OnBoardingFailedError => I18NHelper.Localize("DisplayMessages.OnBoardingFailedError");
        internal static string OnBoardingRequired => I18NHelper.Localize("DisplayMessages.OnBoardingRequired");
        internal static string LogoutUserTimedOut => I18NHelper.Localize("DisplayMessages.LogoutUserTimedOut");
        internal static string NoEntitlementToken => I18NHelper.Localize("DisplayMessages.NoEntitlementToken");
        internal static string LoginFailed => I18NHelper.Localize("DisplayMessages.LoginFailed");
        internal static string SamlAlreadyConnectedError => I18NHelper.Localize("DisplayMessages.SamlAlreadyConnectedError");
        internal static string CertificateSignError => I18NHelper.Localize("DisplayMessages.CertificateSignError");
        internal static string CertificateNotFound => I18NHelper.Localize("DisplayMessages.CertificateNotFound");
        internal static string CertificateNotSupported => I18NHelper.Localize("DisplayMessages.CertificateNotSupported");
        internal static string RadiusReEnter => I18NHelper.Localize("DisplayMessages.RadiusReEnter");
        internal static string InvalidOtp => I18NHelper.Localize("DisplayMessages.InvalidOtp");
        internal static string AdditionalAuthenticationFailed => I18NHelper.Localize("DisplayMessages.AdditionalAuthenticationFailed");
        internal static string InvalidPassword => I18NHelper.Localize("DisplayMessages.InvalidPassword");
        internal static string SamlHttpResponseTitle => I18NHelper.Localize("SamlResponse.Title");
        internal static string SamlHttpResponseSuccessfullyAuthenticated => I18NHelper.Localize("SamlResponse.SuccessfullyAuthenticated");
        internal static string SamlHttpResponseCloseWindow => I18NHelper.Localize("SamlResponse.CloseWindow");
        internal static string SamlHttpResponseClose => I18NHelper.Localize("SamlResponse.Close");
        internal static string DefaultOnBoardingOtpMessage => I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpMessage");
        public static string DefaultOnBoardingOtpPushMessage => I18NHelper.Localize("DisplayMessages.DefaultOnBoardingOtpPushMessage");
        internal static string PleaseContactYourAdministrator => I18NHelper.Localize("DisplayMessages.PleaseContactYourAdministrator");
        internal static string ClientUpdate => I18NHelper.Localize("DisplayMessages.ClientUpdate");
        
        /// <summary>
        /// The keys below come from several naming groups in the same bundle; each key must match
        /// the bundle's spelling and case exactly.
        /// </summary>
        internal static string AutoLoginControllerUrlStatusMessage => I18NHelper.Localize("AutologinStatusMessage.ControllerUrl");
        internal static string AutoLoginIdpStatusMessage => I18NHelper.Localize("AutologinStatusMessage.Idp");
        internal static string AutoLoginCredentialsStatusMessage => I18NHelper.Localize("AutologinStatusMessage.Credentials");
        internal static string AutoLoginCertificateStatusMessage => I18NHelper.Localize("AutologinStatusMessage.Certificate");
        internal static string AutoLoginCertificateNonameStatusMessage => I18NHelper.Localize("AutologinStatusMessage.Certificate.Noname");
        internal static string AutoLoginSamlStatusMessage => I18NHelper.Localize("AutologinStatusMessage.Saml");
        internal static string AutoLoginOnboardingStatusMessage => I18NHelper.Localize("AutologinStatusMessage.Onboarding");

        public static string ClientUpdateStartError => I18NHelper.Localize("DisplayMessages.ClientUpdateStartError");
        public static string ClientUpdateServiceError => I18NHelper.Localize("DisplayMessages.ClientUpdateServiceError");

        internal static string FIDO2IncorrectKeyError => I18NHelper.Localize("DisplayMessages.FIDO2IncorrectKey");
        internal static string FIDO2UnlockKeyError => I18NHelper.Localize("DisplayMessages.FIDO2UnlockKey");
        internal static string FIDO2UnsupportedPlatform => I18NHelper.Localize("DisplayMessages.FIDO2UnsupportedPlatform");
        
        internal static string ProcessFailedToStart => I18NHelper.Localize("DisplayMessages.ProcessFailedToStart");
        
        internal static string LoginValidationFailed => I18NHelper.Localize("errorMessage.empowerLogin.validationFailed");
        internal static string LoginCertNotTrusted => I18NHelper.Localize("errorMessage.empowerLogin.certNotTrusted");
        
        internal static string DisplayNameNotEmpty => I18NHelper.Localize("errorMessage.displayName.noEmpty");
        internal static string DisplayNameNoSpecialChar=> I18NHelper.Localize("errorMessage.displayName.noSpecialChar");
        
        internal static string JsonRpcErrorRequestFailed => I18NHelper.Localize("errorMessage.jsonRpc.requestFailed");
        internal static string JsonRpcErrorInternalError => I18NHelper.Localize("errorMessage.jsonRpc.internalError");
        internal static string JsonRpcErrorNotImplemented => I18NHelper.Localize("errorMessage.jsonRpc.notImplemented");
        internal static string JsonRpcErrorTimeout => I18NHelper.Localize("errorMessage.jsonRpc.timeout");
        
        internal static string JsonRpcFullUrlInvalid => I18NHelper.Localize("errorMessage.jsonRpc.fullUrlInvalid");
        internal static string JsonRpcBadUriFormat => I18NHelper.Localize("errorMessage.jsonRpc.badUriFormat");
        
        internal static string JsonRpcSamlStopServer => I18NHelper.Localize("errorMessage.jsonRpc.samlStopServer");
        internal static string JsonRpcUaRequestNotFound => I18NHelper.Localize("errorMessage.jsonRpc.uaRequestNotFound");
        internal static string JsonRpcLoginStateInvalid => I18NHelper.Localize("errorMessage.jsonRpc.loginStateInvalid");
        internal static string JsonRpcMimeStateInvalid => I18NHelper.Localize("errorMessage.jsonRpc.mimeStateInvalid");
    }

    /// <summary>
    /// Holds the single process-wide bundle and language selection that every localized property in
    /// this namespace reads.
    /// </summary>
    public class I18NHelper
    {
        /// <summary>
        /// The language code used as the outer key into the bundle. Localize indexes the bundle
        /// with it directly, so the bundle needs an "en" entry for lookups made before a language
        /// is set and for the fallback.
        /// </summary>
        private static string CurrentLanguage = "en";
        /// <summary>
        /// Maps language code to a dictionary of message key to text. It stays null until
        /// LoadBundle runs and is then reused for the life of the process.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> _bundle = null;

        /// <summary>
        /// Reads and deserializes the bundle only when it is not already loaded, so repeated calls
        /// after the first do no work.
        /// </summary>
        private static void LoadBundle()
        {
            if (_bundle == null)
            {
                // Picks the first manifest resource whose name contains "locales.json". First
                // throws if no such resource is embedded in the executing assembly.
                var bundleFilename = Assembly
                    .GetExecutingAssembly()
                    .GetManifestResourceNames().First(r => r.Contains("locales.json"));
                using (Stream stream = Assembly
                           .GetExecutingAssembly()
                           .GetManifestResourceStream(bundleFilename))
                using (StreamReader reader = new StreamReader(stream))
                {
                    _bundle = Serializer.ToObject<Dictionary<string,Dictionary<string, string>>>(reader.ReadToEnd());
                }
                // A null result from deserialization is reported through the fatal log, and
                // _bundle is left null.
                if( _bundle == null)
                    Shared.Debug.Log.Fatal("Unable to load locale bundle file!");
            }
        }
        /// <summary>
        /// Reduces a locale tag to its language part and selects it if the bundle has it. For
        /// example, "fr-CA" becomes "fr", and "xx-YY" becomes "en" when the bundle has no "xx"
        /// entry. The locale must not be null.
        /// </summary>
        public static void SetLanguageFromLocale(string locale)
        {
            LoadBundle();
            // Only a hyphen separates the region, so a tag such as "pt_BR" is kept whole and
            // matched as is.
            int i = locale.IndexOf('-');
            string language = "";
            // The check is i > 0, not i >= 0, so a tag that starts with a hyphen is used unchanged
            // instead of becoming an empty language code.
            if (i > 0)
            {
                language = locale.Substring(0, i);
            }
            else
            {
                language = locale;
            }

            // Unknown languages fall back to English instead of leaving a code that Localize could
            // not index.
            if (!_bundle.ContainsKey(language))
            {
                // default english
                language = "en";
            }

            CurrentLanguage = language;
        }

        /// <summary>
        /// Returns the text for a key in the current language, loading the bundle first if needed.
        /// </summary>
        public static string Localize(string key)
        {
            LoadBundle();
            // There is no fallback to English for a single key: a key missing from the current
            // language returns "" even if the English dictionary has it.
            if (_bundle[CurrentLanguage].ContainsKey(key))
            {
                return _bundle[CurrentLanguage][key];
            }
            return "";
        }
    }
}
