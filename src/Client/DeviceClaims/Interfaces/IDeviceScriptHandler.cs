using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        /// <summary>
        /// Returns name → path of the scripts to download; scriptsAlreadyExist gets name → path of
        /// the scripts already stored in their current version.
        /// </summary>
        Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist);
        /// <summary>
        /// Takes the download task itself, so the download can still be running when this is
        /// called.
        /// </summary>
        Task SaveScripts(Task<List<DeviceScriptFileContract>> downloadTask);
        Task<string> RunDeviceScript(Task<string> scriptDownloadTask, string args, int timeout);
    }
}
