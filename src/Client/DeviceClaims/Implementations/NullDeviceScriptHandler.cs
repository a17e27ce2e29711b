using System.Collections.Generic;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations
{
    /// <summary>
    /// Script handler of a platform that runs no device scripts: nothing is downloaded, stored or
    /// run, so no script claims are produced.
    /// </summary>
    public class NullDeviceScriptHandler : IDeviceScriptHandler
    {
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            scriptsAlreadyExist = new Dictionary<string, string>();
            return new Dictionary<string, string>();
        }

        public Task SaveScripts(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            // Nothing is kept; the task only ends when the download does.
            return downloadTask;
        }

        public Task<string> RunDeviceScript(Task<string> scriptDownloadTask, string args, int timeout)
        {
            return scriptDownloadTask.ContinueWith(task => (string)null);
        }
    }
}
