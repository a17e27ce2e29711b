/*
 * Builds the key under which a user's client certificate is stored for a controller, the
 * distinguished name and controller host joined by '@', and checks whether secure storage holds a
 * certificate under that key. ControllerApi builds the same key when retrieving the VPN
 * certificate.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Extensions;
using Shared.Http;
using Shared.Http.Exceptions;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerCertificate
    {
        public static string CreateCertificateStorageName(ControllerUrl controllerUrl, string distinguishedName)
        {
            // Distinguished name D and host H give "D@H"; the port and path of the URL play no
            // part.
            return $"{distinguishedName}@{controllerUrl.Url.Host}";
        }
        
        public static bool ClientCertificateExists(ControllerUrl controllerUrl,
            ISecureStorage secureStorage, string distinguishedName)
        {
            var certStorageName = CreateCertificateStorageName(controllerUrl, distinguishedName);
            // Any non-null result counts as present; the stored certificate's content or validity
            // is not checked.
            return secureStorage.FetchClientCertificate(certStorageName) != null;
        }
    }
}
