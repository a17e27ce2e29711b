/*
 * Exposes lowercase RPC methods, through SimpleSyncRpc, that log each call and forward it to one
 * LiveLogic instance. Every call that reaches LiveLogic does so inside a lock on that same object,
 * so calls arriving on different threads reach it one at a time. Any other code that locks the
 * same instance is also serialized with these calls. setLogLevel alone skips LiveLogic and the
 * lock. Several methods carry AllowOnlyOnMainConnection(true).
 */
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc;
using Shared.Communication.SimpleSync;
using Shared.Debug;
using System;

namespace Shared.Client.App.Connection.LiveApps.Legacy {
    public class LiveRpc : SimpleSyncRpc {
        /// <summary>
        /// Serves both as the target of every forwarded call and as the lock object.
        /// </summary>
        private readonly LiveLogic _logic;

        public LiveRpc(LiveLogic logic) {
            _logic = logic;
        }

        public void ready() {
            Log.Debug("received ready");
            lock (_logic) {
                _logic.Ready();
            }
        }

        public object getStatus() {
            Log.Debug("received getStatus");
            // The return happens inside the lock block, so the lock is released only after
            // GetStatus has produced its value.
            lock (_logic) {
                return _logic.GetStatus();
            }
        }

        public void cancelTask(string id) {
            Log.Debug("received cancelTask with id '" + id + "'");
            lock (_logic) {
                _logic.CancelTask(id);
            }
        }

        /// <summary>
        /// A Newtonsoft JContainer, such as a JSON object or array, that is passed on unparsed to
        /// FeedTask.
        /// </summary>
        public void setTaskResult(string id, JContainer result) {
            Log.Debug("received setTaskResult with id '" + id + "'");
            lock (_logic) {
                _logic.FeedTask(id, result);
            }
        }

        public void logout(object reason) {
            // The as cast yields null when reason is not a string, e.g. a number or a JSON object,
            // so Logout then receives null.
            string logoutReason = reason as string;
            Log.Debug("received logout");
            lock (_logic) {
                _logic.Logout(logoutReason);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void kamikaze() {
            Log.Debug("received kamikaze");
            lock (_logic) {
                _logic.Kamikaze();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void shutdown() {
            Log.Info("Quit request received from UI.");
            lock (_logic) {
                _logic.Shutdown();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void disconnectSession() {
            Log.Debug("received disconnectSession");
            lock (_logic) {
                _logic.DisconnectSession();
            }
        }

        public void setAutoStart(bool autostart) {
            Log.Debug("autostart");
            lock (_logic) {
                _logic.SetAutoStart(autostart);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void wipeData() {
            Log.Debug("received wipeData");
            lock (_logic) {
                _logic.WipeData();
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void reinitializeConnections() {
            Log.Debug("Reinitialize connection");
            lock (_logic) {
                _logic.ReinitializeConnections();
            }
        }

        public void setLogLevel(string logLevel) {
            Log.Debug("loglevel: '" + logLevel + "'");
            LogLevel newLevel;
            // The parse ignores case, so "debug" and "DEBUG" both match a LogLevel name, and an
            // unknown string leaves the level unchanged. Enum.TryParse also accepts numeric
            // strings, so "2" succeeds even when no member has that value.
            if (Enum.TryParse(logLevel, true, out newLevel)) {
                // Changes the global level directly, without taking the LiveLogic lock.
                Log.Level = newLevel;
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void setEncodedMimeUrl(string url) {
            Log.Debug("received encoded mime url: '" + url + "'");
            lock (_logic) {
                _logic.SetEncodedMimeUrl(url);
            }
        }

        [AllowOnlyOnMainConnection(true)]
        public void setLocale(string locale) {
            Log.Debug("received locale: '" + locale + "'");
            lock (_logic) {
                _logic.SetLocale(locale);
            }
        }

        public void confirmVersionUpdate() {
            Log.Debug("confirmVersionUpdate");
            lock (_logic) {
                _logic.ConfirmVersionUpdate();
            }
        }
    }
}
