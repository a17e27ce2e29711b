using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.DeviceClaims
{
    /// <summary>
    /// Builds the untrusted (device) claims token from the system claims, the on-demand claims and
    /// the device-script outputs the controller asked for, keeps the entered reasons across
    /// rebuilds, and tells its consumers whenever the content changes.
    /// </summary>
    public class UntrustedClaimsHandler : IUntrustedClaimsHandler
    {
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly IOnDemandClaimProvider _onDemandClaimProvider;
        private readonly IDeviceScriptHandler _deviceScriptHandler;
        private readonly int _runScriptTimeout;
        private readonly int _deviceClaimsUpdateInterval;
        private readonly ClientType _clientType;
        private readonly object _lock = new object();

        private List<OnDemandClaimContract> _onDemandClaims = new List<OnDemandClaimContract>();
        private List<DeviceScriptChecksumContract> _deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
        private Timer _scheduledUpdate;

        public event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;

        /// <summary>
        /// Null until the first update.
        /// </summary>
        public UntrustedClaimsToken UntrustedClaimsToken { get; private set; }

        /// <param name="runScriptTimeout">Longest run of one script, in seconds.</param>
        /// <param name="deviceClaimsUpdateInterval">Seconds between scheduled updates.</param>
        public UntrustedClaimsHandler(ISystemInformationProvider systemInformationProvider,
            IOnDemandClaimProvider onDemandClaimProvider, IDeviceScriptHandler deviceScriptHandler,
            int runScriptTimeout, int deviceClaimsUpdateInterval, ClientType clientType)
        {
            _systemInformationProvider = systemInformationProvider;
            _onDemandClaimProvider = onDemandClaimProvider;
            _deviceScriptHandler = deviceScriptHandler;
            _runScriptTimeout = runScriptTimeout;
            _deviceClaimsUpdateInterval = deviceClaimsUpdateInterval;
            _clientType = clientType;
        }

        public void AddReasonClaim(string claimSuffix, string value)
        {
            lock (_lock)
            {
                if (UntrustedClaimsToken == null)
                {
                    UntrustedClaimsToken = new UntrustedClaimsToken(_systemInformationProvider.GetSystemClaims(_clientType));
                }

                UntrustedClaimsToken.AddReasonClaim(claimSuffix, value);
                OnUntrustedClaimsTokenUpdated?.Invoke(UntrustedClaimsToken);
            }
        }

        /// <summary>
        /// Runs after every authentication: remembers what the controller asked for, fetches the
        /// scripts that are missing or outdated, and rebuilds the token before returning.
        /// </summary>
        public void RunDeviceClaimsUpdate(List<OnDemandClaimContract> onDemandClaims,
            List<DeviceScriptChecksumContract> deviceScriptChecksums, Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            lock (_lock)
            {
                _onDemandClaims = onDemandClaims ?? new List<OnDemandClaimContract>();
                _deviceScriptChecksums = deviceScriptChecksums ?? new List<DeviceScriptChecksumContract>();
                Update(downloadFunction);
                // From now on the token is rebuilt every update interval, so a changed result is sent again.
                _scheduledUpdate ??= new Timer(_ => ScheduledUpdate(), null, TimeSpan.FromSeconds(_deviceClaimsUpdateInterval), TimeSpan.FromSeconds(_deviceClaimsUpdateInterval));
            }
        }

        /// <summary>
        /// Rebuilds the token now and then every update interval, with what the last
        /// authentication asked for. Scripts are not downloaded here; that only happens with an
        /// authentication.
        /// </summary>
        public void StartScheduledDeviceClaimUpdate()
        {
            lock (_lock)
            {
                var interval = TimeSpan.FromSeconds(_deviceClaimsUpdateInterval);
                if (_scheduledUpdate == null)
                {
                    _scheduledUpdate = new Timer(_ => ScheduledUpdate(), null, TimeSpan.Zero, interval);
                }
                else
                {
                    _scheduledUpdate.Change(TimeSpan.Zero, interval);
                }
            }
        }

        public void CleanUp()
        {
            lock (_lock)
            {
                _scheduledUpdate?.Dispose();
                _scheduledUpdate = null;
                _onDemandClaims = new List<OnDemandClaimContract>();
                _deviceScriptChecksums = new List<DeviceScriptChecksumContract>();
                UntrustedClaimsToken = null;
            }
        }

        private void ScheduledUpdate()
        {
            try
            {
                lock (_lock)
                {
                    if (_scheduledUpdate == null)
                    {
                        return;
                    }

                    Log.Debug("Scheduled device claims update.");
                    Update(null);
                }
            }
            catch (Exception e)
            {
                Log.Error($"Scheduled device claims update failed. {e.Message}");
            }
        }

        /// <summary>
        /// Must be called under the lock.
        /// </summary>
        private void Update(Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            // A renewal keeps the claims that have to survive it, such as the entered reasons.
            var token = UntrustedClaimsToken == null
                ? new UntrustedClaimsToken(_systemInformationProvider.GetSystemClaims(_clientType))
                : _systemInformationProvider.RenewAndMigrateClaims(UntrustedClaimsToken, _clientType);

            foreach (var onDemandClaim in _onDemandClaims)
            {
                var value = _onDemandClaimProvider.GetOnDemandClaimValue(onDemandClaim);
                if (value != null)
                {
                    token.AddClaim(onDemandClaim.ClaimName, value);
                }
            }

            foreach (var scriptResult in RunScripts(downloadFunction))
            {
                token.AddClaim(scriptResult.Key, scriptResult.Value);
            }

            if (token.Equals(UntrustedClaimsToken))
            {
                return;
            }

            Log.Info("Device claims changed.");
            UntrustedClaimsToken = token;
            OnUntrustedClaimsTokenUpdated?.Invoke(token);
        }

        /// <summary>
        /// Runs every requested script, downloading the missing ones first when a download is
        /// possible, and gives script name → output for the scripts that produced one.
        /// </summary>
        private Dictionary<string, string> RunScripts(Func<IEnumerable<string>, List<DeviceScriptFileContract>> downloadFunction)
        {
            var outputs = new Dictionary<string, string>();
            if (_deviceScriptChecksums.Count == 0)
            {
                return outputs;
            }

            var toDownload = _deviceScriptHandler.CheckScripts(_deviceScriptChecksums, out var existing);
            Task saved = null;
            if (toDownload.Count > 0 && downloadFunction != null)
            {
                var names = toDownload.Keys.ToList();
                Log.Info($"Downloading device scripts: {string.Join(", ", names)}");
                saved = _deviceScriptHandler.SaveScripts(Task.Run(() => downloadFunction(names)));
            }

            var runs = new Dictionary<string, Task<string>>();
            foreach (var script in _deviceScriptChecksums)
            {
                Task<string> scriptTask;
                if (existing.TryGetValue(script.Name, out var path))
                {
                    scriptTask = Task.FromResult(path);
                }
                else if (saved != null && toDownload.TryGetValue(script.Name, out path))
                {
                    var savedPath = path;
                    scriptTask = saved.ContinueWith(task =>
                    {
                        task.GetAwaiter().GetResult();
                        return savedPath;
                    });
                }
                else
                {
                    continue;
                }

                runs[script.Name] = _deviceScriptHandler.RunDeviceScript(scriptTask, script.Args, _runScriptTimeout);
            }

            foreach (var run in runs)
            {
                try
                {
                    var output = run.Value.GetAwaiter().GetResult();
                    if (output != null)
                    {
                        outputs[run.Key] = output;
                    }
                }
                catch (Exception e)
                {
                    Log.Warn($"Device script '{run.Key}' failed. {e.Message}");
                }
            }

            return outputs;
        }
    }
}
