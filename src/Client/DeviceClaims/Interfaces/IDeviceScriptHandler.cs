using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.DeviceClaims.Interfaces
{
    public interface IDeviceScriptHandler
    {
        /// <summary>
        /// Returns one dictionary and fills a second one, scriptsAlreadyExist, through the out
        /// parameter.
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
