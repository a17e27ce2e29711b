/*
 * Manages untrusted device claims: it adds reason claims, runs claim updates from on-demand claims
 * and script checksums with a download callback, schedules updates and cleans up.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IUntrustedClaimsHandler : IUntrustedClaimsTokenConsumer
    {
        void AddReasonClaim(string claimSuffix, string value);
        void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction);
        void StartScheduledDeviceClaimUpdate();
        void CleanUp();
    }
}
