/*
 * Sends client-to-UI calls over an RPC channel, one named request per method, wrapping arguments
 * in data contracts where needed. Return values are discarded, except in GetAppStatus, which
 * returns the deserialized status.
 */
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts.Incoming;
using Shared.Communication.Rpc.Interfaces;

namespace Shared.Client.App.Connection.LiveApps.Legacy
{
	public class ClientLiveSender
	{
		private readonly IRpcCommunication _rpc;

		public ClientLiveSender(IRpcCommunication rpc)
		{
			_rpc = rpc;
		}

		public void SetTaskResult(string id, object data)
		{
			var result = new ActionResultLiveContract {Id = id, Result = data};
			_rpc.RequestWithObject<object>("setTaskResult", result);
		}

		public void SetControllerUrl(string controllerUrl)
		{
			_rpc.RequestWithObject<object>("setControllerUrl", controllerUrl);
		}

		public void Login(string username, string password, string providerName)
		{
			var credential = new CredentialContract {Username = username, Password = password, ProviderName = providerName};
			_rpc.RequestWithObject<object>("login", credential);
		}

		public void Ready()
		{
			// Uses Request rather than RequestWithObject and sends no payload.
			_rpc.Request<object>("ready");
		}

		public void Logout()
		{
			_rpc.RequestWithObject<object>("logout");
		}

		public LiveAppStatusContract GetAppStatus()
		{
			return _rpc.RequestWithObject<LiveAppStatusContract>("getAppStatus");
		}

		public bool Exit()
		{
			_rpc.RequestWithObject<object>("exit");
			// Returns true once the exit request call has returned.
			return true;
		}
	}
}
