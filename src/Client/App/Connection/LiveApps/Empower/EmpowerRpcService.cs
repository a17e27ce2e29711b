/*
 * Receives Empower calls as methods of a JSON-RPC service and turns each into a contract handled
 * by one shared EmpowerIncomingContractLogic. Most methods log the call, copy their parameters
 * into a contract object, wrap it in a matching contract-logic object and return whatever
 * ContractResponse<T> yields for that pair. The logout and quit methods instead call Logout
 * directly and return nothing, and on_error only writes a log entry. The service keeps no state of
 * its own beyond the injected logic object.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Debug;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerRpcService : IJsonRpcService
    {
        /// <summary>
        /// Every handler delegates to this one instance, so all calls made through a service object
        /// reach the same contract logic; it is set once in the constructor and is not checked for
        /// null here.
        /// </summary>
        readonly EmpowerIncomingContractLogic _incomingContractLogic;

        public EmpowerRpcService(EmpowerIncomingContractLogic incomingContractLogic) {
            _incomingContractLogic = incomingContractLogic;
        }

        #region login settings

        [AllowOnlyOnMainConnection(true)]
        public object setDisplayName(string name)
        {
            // The name is concatenated directly into the message, so a null name logs as an empty
            // quote pair, e.g. setDisplayName with ''.
            Log.Debug("setDisplayName with '" + name + "'");
            // The type argument is the contract type the logic object was built from, and the
            // value ContractResponse returns is handed back unchanged as this method's result.
            return _incomingContractLogic.ContractResponse<SetDisplayNameContract>(new SetDisplayNameContractLogic(new SetDisplayNameContract {Name = name}));
        }

        [AllowOnlyOnMainConnection(true)]
        public object setAutoStart(bool autoStart)
        {
            Log.Debug($"SetAutoStart to '{autoStart}'");
            return _incomingContractLogic.ContractResponse<SetAutoStartContract>(new SetAutoStartContractLogic(new SetAutoStartContract {AutoStart = autoStart}));
        }

        /// <summary>
        /// Unlike the other methods in this region, verifyUserApproval has no
        /// AllowOnlyOnMainConnection attribute, and it sends an empty VerifyUserApprovalContract
        /// with no fields set.
        /// </summary>
        public object verifyUserApproval()
        {
            Log.Debug("VerifyUserApproval");
            return _incomingContractLogic.ContractResponse<VerifyUserApprovalContract>(new VerifyUserApprovalContractLogic(new VerifyUserApprovalContract()));
        }

        [AllowOnlyOnMainConnection(true)]
        public object setProvidedUrl(string url)
        {
            Log.Debug("SetProvidedUrl with '" + url + "'");
            // setProvidedUrl builds a SetMimeUrlContract and SetMimeUrlContractLogic, filling only
            // Url; setMimeUrl below builds the same pair with DisplayName as well.
            return _incomingContractLogic.ContractResponse<SetMimeUrlContract>(new SetMimeUrlContractLogic(new SetMimeUrlContract {Url = url}));
        }

        [AllowOnlyOnMainConnection(true)]
        public object setUrl(string url)
        {
            Log.Debug("SetUrl with '" + url + "'");
            return _incomingContractLogic.ContractResponse<SetUrlContract>(new SetUrlContractLogic(new SetUrlContract {Url = url}));
        }

        [AllowOnlyOnMainConnection(true)]
        public object setMimeUrl(string url, string displayName)
        {
            // Only the URL is written to the log; displayName is passed on in the contract but
            // does not appear in the message.
            Log.Debug("SetMimeUrl with '" + url + "'");
            return _incomingContractLogic.ContractResponse<SetMimeUrlContract>(new SetMimeUrlContractLogic(new SetMimeUrlContract {Url = url, DisplayName = displayName}));
        }

        [AllowOnlyOnMainConnection(true)]
        public object verifyCertificate()
        {
            Log.Debug("VerifyCertificate");
            return _incomingContractLogic.ContractResponse<VerifyCertificateContract>(new VerifyCertificateContractLogic(new VerifyCertificateContract()));
        }

        [AllowOnlyOnMainConnection(true)]
        public object setIdentityProvider(string name)
        {
            Log.Debug("SetIdentityProvider with '" + name + "'");
            return _incomingContractLogic.ContractResponse<SetIdentityProviderContract>(
                new SetIdentityProviderContractLogic(new SetIdentityProviderContract {Name = name}));
        }

        [AllowOnlyOnMainConnection(true)]
        public object setLocale(string locale)
        {
            Log.Debug("setLocale to '" + locale + "'");
            return _incomingContractLogic.ContractResponse<SetLocaleContract>(new SetLocaleContractLogic(new SetLocaleContract {Locale = locale}));
        }
        #endregion

        #region login

        [AllowOnlyOnMainConnection(true)]
        public object loginCredentials(string username, string password, bool rememberMe)
        {
            // Only the username is logged; the password and rememberMe go into the contract but
            // never into the log line.
            Log.Debug("LoginCredentials with username '" + username + "'");
            return _incomingContractLogic.ContractResponse<LoginCredentialsContract>(new LoginCredentialsContractLogic(new LoginCredentialsContract
            {
                Username = username,
                Password = password,
                RememberMe = rememberMe
            }));
        }

        [AllowOnlyOnMainConnection(true)]
        public object loginSaml()
        {
            Log.Debug("LoginSaml");
            return _incomingContractLogic.ContractResponse<LoginSamlContract>(new LoginSamlContractLogic(new LoginSamlContract()));
        }

        [AllowOnlyOnMainConnection(true)]
        public object loginCertificate(string thumbprint)
        {
            // The thumbprint is left out of the log entry and only travels inside the contract.
            Log.Debug("LoginCertificate");
            return _incomingContractLogic.ContractResponse<LoginCertificateContract>(
                new LoginCertificateContractLogic(new LoginCertificateContract {Thumbprint = thumbprint}));
        }

        [AllowOnlyOnMainConnection(true)]
        public object loginMfaCode(string pin)
        {
            // The PIN is not logged, only the fact that the call arrived.
            Log.Debug("LoginMfaCode");
            return _incomingContractLogic.ContractResponse<LoginMfaCodeContract>(new LoginMfaCodeContractLogic(new LoginMfaCodeContract {Pin = pin}));
        }

        [AllowOnlyOnMainConnection(true)]
        public object loginMfaFido2()
        {
            Log.Debug("LoginMfaFido2");
            // Fido2, push and cancel all use EmptyContract as their type argument and contract;
            // the logic class wrapping it is the only difference between these three calls.
            return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaFido2ContractLogic(new EmptyContract()));
        }

        [AllowOnlyOnMainConnection(true)]
        public object loginMfaPush()
        {
            Log.Debug("LoginMfaPush");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new LoginMfaPushContractLogic(new EmptyContract()));
        }

        [AllowOnlyOnMainConnection(true)]
        public object cancelLogin()
        {
            Log.Debug("CancelLogin");
            return _incomingContractLogic.ContractResponse<EmptyContract>(new CancelLoginContractLogic(new EmptyContract()));
        }

        #endregion

        #region long poll

        [AllowOnlyOnMainConnection(true)]
        public void logout()
        {
            Log.Debug("Logout");
            // Returns no value, unlike the contract-based methods, so nothing is passed back to
            // the caller; logout passes false to Logout while quit passes true, which with the log
            // level is the only difference between the two.
            _incomingContractLogic.Logout(false);
        }

        [AllowOnlyOnMainConnection(true)]
        public void quit()
        {
            // Logged at Info rather than Debug, so a quit shows up even when debug output is off.
            Log.Info("Quit request received from UI.");
            _incomingContractLogic.Logout(true);
        }

        /// <summary>
        /// None of the methods from here to the end carry the AllowOnlyOnMainConnection attribute,
        /// and most take the id of the item being answered and wrap it in a small contract.
        /// </summary>
        public object respondMotd(string id)
        {
            Log.Debug("respondMotd with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMotdContractLogic(new RespondGenericContract {Id = id}));
        }

        public object activateUserAction(string id)
        {
            Log.Debug("activateUserAction with id: " + id);
            // Activate and deactivate build the same UserActionContract from the id; which logic
            // class wraps it is the only difference between them.
            return _incomingContractLogic.ContractResponse<UserActionContract>(new ActivateActionContractLogic(new UserActionContract {Id = id}));
        }

        public object deactivateUserAction(string id)
        {
            Log.Debug("deactivateUserAction with id: " + id);
            return _incomingContractLogic.ContractResponse<UserActionContract>(new DeactivateActionContractLogic(new UserActionContract {Id = id}));
        }

        public object respondMessage(string id)
        {
            Log.Debug("RespondMessage with id: " + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMessageContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondReason(string id, string reason)
        {
            Log.Debug("RespondReason with id:" + id + " and reason: " + reason);
            return _incomingContractLogic.ContractResponse<RespondReasonContract>(
                new RespondReasonContractLogic(new RespondReasonContract {Id = id, Reason = reason}));
        }

        public object respondRenewCredentials(string id, string password)
        {
            // Only the id is logged; the password goes into the RespondCredentialsContract but
            // never into the log line.
            Log.Debug("RespondRenewCredentials with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(
                new RespondRenewCredentialsContractLogic(new RespondCredentialsContract {Id = id, Password = password}));
        }

        public object respondRenewCertificate(string id)
        {
            Log.Debug("RespondRenewCertificate with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewCertificateContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondRenewSaml(string id)
        {
            Log.Debug("RespondRenewCredentials with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondRenewSamlContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondMfaCode(string id, string pin)
        {
            Log.Debug("RespondMfaCode with id:" + id);
            // Both the id and the PIN are placed in the contract, but only the id appears in the
            // log message.
            return _incomingContractLogic.ContractResponse<RespondMfaContract>(new RespondMfaContractLogic(new RespondMfaContract
            {
                Id = id,
                Pin = pin
            }));
        }

        public object respondMfaFido2(string id)
        {
            Log.Debug("RespondMfaFido2 with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondMfaFido2ContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondMfaPush(string id)
        {
            Log.Debug("RespondMfaPush with id:" + id);
            // Push responses use UserActionContract, as activate and deactivate do, rather than
            // the RespondGenericContract used by the Fido2 response.
            return _incomingContractLogic.ContractResponse<UserActionContract>(new RespondMfaPushContractLogic(new UserActionContract {Id = id}));
        }

        public object respondEnterPassword(string id, string password)
        {
            Log.Debug("respondEnterPassword with id:" + id);
            // Shares RespondCredentialsContract with respondRenewCredentials, paired with a
            // different logic class; the password again stays out of the log.
            return _incomingContractLogic.ContractResponse<RespondCredentialsContract>(
                new RespondEnterPasswordContractLogic(new RespondCredentialsContract {Id = id, Password = password}));
        }

        public object respondEnterPasswordCertificate(string id)
        {
            Log.Debug("respondEnterPasswordCertificate with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(
                new RespondEnterPasswordCertificateContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondEnterPasswordSaml(string id)
        {
            Log.Debug("respondEnterPassword with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondEnterPasswordSamlContractLogic(new RespondGenericContract {Id = id}));
        }

        public object respondClientUpdate(string id)
        {
            Log.Debug("respondClientUpdate with id:" + id);
            return _incomingContractLogic.ContractResponse<RespondGenericContract>(new RespondClientUpdateContractLogic(new RespondGenericContract {Id = id}));
        }

        public object appTriggered(string id)
        {
            Log.Debug("appTriggered with id:" + id);
            return _incomingContractLogic.ContractResponse<AppTriggeredContract>(new AppTriggeredContractLogic(new AppTriggeredContract {Id = id}));
        }

        public object appCanceled(string id)
        {
            Log.Debug("respondMotd with id: " + id);
            return _incomingContractLogic.ContractResponse<AppCanceledContract>(new AppCanceledContractLogic(new AppCanceledContract()));
        }

        #endregion

        public void on_error(long code, string message)
        {
            // Errors are only logged at error level; nothing reaches the contract logic, e.g. code
            // 42 with message x logs Error received with code '42' and message 'x'.
            Log.Error($"Error received with code '{code}' and message '{message}'");
        }

    }
}
