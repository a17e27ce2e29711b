/*
 * Serves one legacy UI connection. It forwards UI requests to the action center and pushes a full
 * UI state contract back through the app whenever the action center raises one of its update
 * events. Building that contract gives pending consumer actions string ids and records them in a
 * two-way map, so later cancel and feed requests from the UI can find the action by id. One lock
 * serializes contract building with lookups in that map. Dispose unsubscribes the handlers
 * registered in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Client.App.Connection.LiveAppCreation;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Types;
using Shared.Debug;
using Shared.Utility.Version;
using static Shared.Client.App.Connection.LiveApps.Legacy.Contracts.LiveUiContract;

namespace Shared.Client.App.Connection.LiveApps.Legacy
{
	public class LiveLogic : IDisposable
	{
		/// <summary>
		/// Guards the id map and serializes state pushes.
		/// </summary>
		private readonly object _lock = new object();
		public IActionCenterConsumer Consumer { get; }
		private readonly LegacyLiveApp _app;
		private readonly bool _useLimitedRpc;

		/// <summary>
		/// Maps pending actions to the ids sent to the UI, and ids back to actions; entries are
		/// added here and never removed.
		/// </summary>
		private readonly BiDirectionalDictionary<IAction> _actionToUi = new BiDirectionalDictionary<IAction>();

		public LiveLogic(IActionCenterConsumer actionCenter, LegacyLiveApp app, bool useLimitedRpc = false)
		{
			_app = app;
			_useLimitedRpc = useLimitedRpc;

			Consumer = actionCenter;
			// Every update event triggers a full state push; the SendUiRootModel overloads below
			// adapt the event signatures.
			Consumer.OnPendingConsumerActionsUpdated += SendUiRootModel;
			Consumer.OnConnectionStatus += SendUiRootModel;
			Consumer.OnStatusMessageUpdated += SendUiRootModel;
			Consumer.OnDisplayNameUpdated += SendUiRootModel;
			Consumer.OnSitesUpdated += SendUiRootModel;
			Consumer.OnEntitlementTokenUpdated += SendUiRootModel;
			Consumer.OnTunDriverSettingsChanged += SendUiRootModel;
			Consumer.OnPendingUpdateChanged += SendUiRootModel;
		}

		public void Dispose()
		{
			Consumer.OnPendingConsumerActionsUpdated -= SendUiRootModel;
			Consumer.OnConnectionStatus -= SendUiRootModel;
			Consumer.OnStatusMessageUpdated -= SendUiRootModel;
			Consumer.OnDisplayNameUpdated -= SendUiRootModel;
			Consumer.OnSitesUpdated -= SendUiRootModel;
			Consumer.OnEntitlementTokenUpdated -= SendUiRootModel;
			Consumer.OnTunDriverSettingsChanged -= SendUiRootModel;
			Consumer.OnPendingUpdateChanged -= SendUiRootModel;
		}

		/// <summary>
		/// Static and incremented atomically, so ids stay unique across the logics of all UI
		/// connections.
		/// </summary>
		private static int _uniqueId = 0;

		private static string GenerateNewId()
		{
			// Example: in a fresh process the first call returns "1" and the next returns "2".
			return Interlocked.Increment(ref _uniqueId).ToString();
		}

		public void Ready()
		{
			Log.Info("UI is ready.");
			Consumer.Ready(new ReadyParams());
		}

		public LiveUiContract GetStatus()
		{
			// Under the push lock, as building the contract registers ids in the map.
			lock (_lock)
			{
				return CreateLiveUiContract();
			}
		}

		private IAction FindAction(string id)
		{
			IAction action;

			// The map is read under the push lock that guards its writes.
			lock (_lock)
			{
				if (!_actionToUi.GetObjectFromId(id, out action))
				{
					// An id that this logic never sent to the UI throws instead of returning an
					// action.
					throw new Exception("Could not find task:" + id);
				}
			}
			return action;
		}

		public void CancelTask(string id)
		{
			Log.Debug($"[CancelTask: id '{id}']");
			var task = FindAction(id);
			task?.Cancel();
		}

		public void FeedTask(string id, JContainer contract)
		{
			// The result is not logged, as it can hold a one-time PIN or a password.
			Log.Trace($"[FeedTask: id '{id}']");
			IAction task = FindAction(id);
		
			try
			{
				// Converts the JSON to the action's own contract type; a null payload, or a result
				// that is not a LiveActionContract, is submitted as null.
				task.SubmitResponse(contract?.ToObject(task.ContractType) as LiveActionContract);
			}
			catch(Exception e)
			{
				// Conversion and submission errors are logged and not rethrown.
				Log.Error($"Failed to convert or submit contract: {e.Message}");
			}
		}

		protected virtual LiveProductVersionsContract GetProductVersions()
		{
			// Only the client version is filled in here.
			return new LiveProductVersionsContract
			{
				Client = ApplicationVersion.Current().Version
			};
		}

		private void SendUiRootModel(ConnectionStatus connectionStatus)
		{
			SendUiRootModel();
		}
		private void SendUiRootModel(object obj)
		{
			SendUiRootModel();
		}
		private void SendUiRootModel()
		{
			// Holds the lock while building and saving, so concurrent events push whole snapshots
			// one at a time.
			lock (_lock)
			{
				Log.Debug("[SendUiRootModel]");
				_app.Save(CreateLiveUiContract());
			}
		}

		private LiveUiContract CreateLiveUiContract()
		{
			// One entry per site, carrying its name, connected flag and gateway.
			List<object> services = Consumer.Sites.Select(service => new LiveServiceContract
			{
				Name = service.Name,
				Connected = service.Connected,
				Gateway = service.ConnectedGateway
			}).Cast<object>().ToList();

			var result = new LiveUiContract
			{
				ControllerUrl = Url.UrlFormatter.UserifyControllerUrl(Consumer.AppSettings.Profile.ControllerUrl),
				IdentityProviderName = Consumer.IdentityProviderName,
				User = new LiveUserContract { Name = Consumer.DisplayName },
				Status = Consumer.ConnectionStatus.ToString().ToLowerInvariant(),
				StatusMessage = Consumer.StatusMessage,
				Services = services,
				Entitlements = Consumer.EntitlementTokens,
				Versions = GetProductVersions(),
				Settings = new LiveAppSettingsContract
				{
					AutoStart = Consumer.AppSettings?.AutoStart ?? false,
					LimitedUi = _useLimitedRpc
				},
				RingfenceRules = Consumer.RingfenceRules,
				LiveTunServiceContract = Consumer.TunServiceSettings,
				HasPendingVersionUpdate = Consumer.HasPendingVersionUpdate
			};

			// Actions already in the map keep their id across pushes, and new actions get the next
			// global id. Example: in a fresh process a push with actions A and B gives them 1 and
			// 2; a later push with B and C keeps 2 for B and gives C 3.
			foreach (var action in Consumer.GetPendingConsumerActions())
			{
				string id;
				if (!_actionToUi.GetIdFromObject(action, out id))
				{
					id = GenerateNewId();
					_actionToUi.AddObject(action, id);
				}
				result.Tasks.Add(action.CreateContract(id));
			}
			return result;
		}

		public void Logout(string reason)
		{
			Log.Info("Logout request received from UI.");
			// A reason that does not parse gives a null key, and Logout then gets no error
			// message.
			var errorKey = DisplayMessages.ParseReason(reason);
			Consumer.Logout(errorKey != null ? new ErrorMessage(errorKey) : null, true);
		}

		public void DisconnectSession()
		{
			Log.Info("Quit request received from mobile UI.");
			// Same logout call as Logout, but with no message and false for the second argument.
			Consumer.Logout(null, false);
		}

		public void Shutdown()
		{
			Consumer.Shutdown();
		}

		public void Kamikaze()
		{
			Log.Info("Kamikaze request received from UI.");
			// Kills this process immediately, so no shutdown or dispose code runs.
			var self = Process.GetCurrentProcess();
			self.Kill();
		}

		public void SetAutoStart(bool autoStart)
		{
			Consumer.SetAutoStart(autoStart);
		}

		public void SetEncodedMimeUrl(string url)
		{
			Consumer.SetEncodedMimeUrl(url);
		}

		public void SetLocale(string locale)
		{
			Consumer.SetLocale(locale);
		}

		public void ConfirmVersionUpdate()
		{
			Consumer.ConfirmVersionUpdate();
		}

        public void WipeData()
        {
            Consumer.WipeData();
        }

		public void ReinitializeConnections()
		{
			Consumer.ReinitializeConnections();
		}
	}
}
