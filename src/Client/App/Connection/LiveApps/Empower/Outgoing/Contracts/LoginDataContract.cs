/*
 * Serializable login payload grouping the profile, login view, MFA and onboarding parts. Each part
 * is marked EmitDefaultValue = true, the default, so a null part is still written as null.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class LoginDataContract
    {
        [DataMember(Name = "profile", EmitDefaultValue = true)]
        public ProfileContract Profile;

        [DataMember(Name = "login", EmitDefaultValue = true)]
        public LoginViewContract LoginView;

        [DataMember(Name = "mfa", EmitDefaultValue = true)]
        public MfaContract Mfa;

        [DataMember(Name = "onboarding", EmitDefaultValue = true)]
        public OnboardingContract Onboarding;
    }
}
