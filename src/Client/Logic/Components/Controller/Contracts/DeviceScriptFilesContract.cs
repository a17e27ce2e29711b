/*
 * The "data" key wraps the list of downloaded scripts, each with its name, base64 content and
 * compression, and it is null when the key is absent.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer of the device-script download.
    /// </summary>
    public class DeviceScriptFilesContract
    {
        [JsonProperty("data")]
        public List<DeviceScriptFileContract> Data { get; set; }
    }
}
