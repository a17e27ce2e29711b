/*
 * Exposes a read-only untrusted claims token and an event whose handler receives the new token
 * directly.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void UntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken);
    public interface IUntrustedClaimsTokenConsumer
    {
        event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;
        UntrustedClaimsToken UntrustedClaimsToken { get; }
    }
}
