/*
 * Serializable onboarding flags. EmitDefaultValue = true is the serializer's default, so every
 * flag is written even when false, which lets a receiver tell false apart from a missing key.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
    [DataContract()]
    public class OnboardingContract
    {
        [DataMember(Name = "userApproval", EmitDefaultValue = true)]
        public bool UserApproval;

        [DataMember(Name = "configExists", EmitDefaultValue = true)]
        public bool ConfigExists;

        [DataMember(Name = "profileExists", EmitDefaultValue = true)]
        public bool ProfileExists;

        [DataMember(Name = "someConfigExists", EmitDefaultValue = true)]
        public bool SomeConfigExists;

        [DataMember(Name = "displayNameExists", EmitDefaultValue = true)]
        public bool DisplayNameExists;
    }
}
