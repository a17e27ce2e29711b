/*
 * Maps a ClientAppRemedy to the user action consumable for its type. The remedy's type string is
 * resolved through RemedyType, and each known kind gets a matching object built from the message,
 * properties and action identifier in the remedy's parameters. Display messages take no
 * properties. A type string that RemedyType does not recognize ends in an InvalidDataException
 * rather than a null result.
 */
using System.IO;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ClientApps.Remedies
{
    public static class RemedyCreation
    {
        public static IUserActionConsumable CreateConsumable(ClientAppRemedy clientAppRemedy)
        {
            var remedyParams = clientAppRemedy.Params;
            var remedyType = RemedyType.GetRemedyType(clientAppRemedy.Type);

            // These checks compare by Value through RemedyType.Equals, because each RemedyType
            // property returns a new instance. For example, the type "Reason" fails the first two
            // checks and returns a RemedyReason, while "reason" resolves to Unknown and reaches
            // the throw.
            if (remedyType.Equals(RemedyType.DisplayMessage)) return CreateDisplayMessage(remedyParams);
            if (remedyType.Equals(RemedyType.Otp)) return CreateOtp(remedyParams);
            if (remedyType.Equals(RemedyType.Reason)) return CreateReason(remedyParams);
            if (remedyType.Equals(RemedyType.Password)) return CreateEnterPassword(remedyParams);
            throw new InvalidDataException($"Could not parse remedy type '{clientAppRemedy.Type}'");
        }

        private static RemedyDisplayMessage CreateDisplayMessage(ClientAppRemedyParams appRemedyParams)
        {
            return new RemedyDisplayMessage(appRemedyParams.Message, appRemedyParams.ActionIdentifier);
        }

        private static RemedyOtp CreateOtp(ClientAppRemedyParams appRemedyParams)
        {
            return new RemedyOtp(
                appRemedyParams.Message,
                appRemedyParams.Properties,
                appRemedyParams.ActionIdentifier);
        }

        private static RemedyReason CreateReason(ClientAppRemedyParams appRemedyParams)
        {
            return new RemedyReason(
                appRemedyParams.Message,
                appRemedyParams.Properties,
                appRemedyParams.ActionIdentifier);
        }

        private static RemedyEnterPassword CreateEnterPassword(ClientAppRemedyParams appRemedyParams)
        {
            return new RemedyEnterPassword(
                appRemedyParams.Message,
                appRemedyParams.Properties,
                appRemedyParams.ActionIdentifier);
        }
    }
}
