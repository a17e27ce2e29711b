/*
 * Fetches CA certificate strings, either from a ControllerUrl or, for the next one, by way of a
 * ClaimsToken.
 */
namespace Shared.Client.Logic.Components.Controller
{
    using Shared.Client.Tokens;
    using Types;

    public interface ICaCertificateFetcher
    {
        string GetCaCertificate(ControllerUrl controllerUrl);
        string GetNextCaCertificate(ClaimsToken claimsToken);
    }
}
