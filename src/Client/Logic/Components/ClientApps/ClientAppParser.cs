/*
 * Turns an AppsContract into ClientApp values, one for each entry of its Apps map, using the map
 * key as the app id. Status strings are parsed leniently and fall back with a warning. A URL that
 * cannot be parsed throws InvalidDataException, which ends the whole Parse call because the list
 * is built in a single pass. Remedies and their parameters are copied field by field into
 * ClientAppRemedy values.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps
{
    public static class ClientAppParser
    {
        public static List<ClientApp> Parse(AppsContract appsContract)
        {
            return new List<ClientApp>(appsContract.Apps
                .Select(appKeyValuePair => ParseAppContract(appKeyValuePair.Key, appKeyValuePair.Value))
                .ToList());
        }

        private static ClientApp ParseAppContract(string id, AppContract contract)
        {
            // Enum.TryParse ignores case here, so "available" and "AVAILABLE" both match; a string
            // matching no member is logged and the app is kept with status Available instead of
            // failing.
            if (!System.Enum.TryParse(contract.Status, ignoreCase: true, out ClientAppStatus appStatus))
            {
                Log.Warn($"Could not parse incoming app status '{contract.Status}'");
                appStatus = ClientAppStatus.Available;
            }

            // A missing remedies array becomes an empty list, so Remedies is never null on apps
            // built by this parser.
            var appRemedies =
                contract.Remedies?
                    .Select(ParseAppRemedyContract)
                    .ToList() ?? new List<ClientAppRemedy>();

            return new ClientApp(
                id,
                contract.DisplayName,
                appStatus,
                ParseAppDataContract(contract.AppData),
                appRemedies);
        }
     
        private static ClientAppData ParseAppDataContract(AppDataContract contract)
        {
            // RelativeOrAbsolute accepts relative paths as well as absolute URLs; only strings
            // that form neither are rejected.
            if (!System.Uri.TryCreate(contract.Url, System.UriKind.RelativeOrAbsolute,
                out System.Uri appUrl))
            {
                throw new InvalidDataException($"Could not parse incoming URL '{contract.Url}'");
            }

            return new ClientAppData(appUrl, contract.ColorCode);
        }

        private static ClientAppRemedy ParseAppRemedyContract(AppRemedyContract contract)
        {
            return new ClientAppRemedy(
                contract.Method, 
                contract.Active, 
                ParseRemedyParamsContract(contract.Params));
        }
        
        private static ClientAppRemedyParams ParseRemedyParamsContract(AppRemedyParamsContract contract)
        {
            var properties = new RemedyProperties(contract.ClaimsSuffix, contract.ProviderId);
            return new ClientAppRemedyParams(
                contract.ActionIdentifier, 
                contract.Message, 
                properties);
        }
    }
}
