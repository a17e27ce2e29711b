/*
 * Base class for one step of the login flow, driven through a TaskCompletionSource that each run
 * completes with the next LoginState. Start fills the action, subscribes to its input and cancel
 * events and asks the UI for input. On input the task completes with NeedsProcessing, and Process
 * then creates a new task and runs HandleInput. Finish unsubscribes, cleans up, removes the UI
 * request and completes the current task. AutoLogin runs the same steps synchronously while
 * RequestNewInput suppresses non-authenticating prompts.
 */
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
	public abstract class LoginHandler<T> : ILoginHandler where T : ILoginAction, new()
	{
		protected readonly IActionCenterProvider ActionCenter;
		private readonly T _consumerLoginAction;
		/// <summary>
		/// Completed through TrySetResult, so once set, later results are dropped until Process
		/// replaces the source.
		/// </summary>
		private TaskCompletionSource<LoginHandlerResult> _taskSource;
		/// <summary>
		/// True only while AutoLogin runs; it makes RequestNewInput skip non-authenticating
		/// requests.
		/// </summary>
		private bool _autoStartOngoing;
		public virtual LoginState StateToFixPrerequisites => LoginState.ControllerUrl;

		protected LoginHandler(T loginAction, IActionCenterProvider actionCenter)
		{
			_consumerLoginAction = loginAction;
			ActionCenter = actionCenter;
			_taskSource = new TaskCompletionSource<LoginHandlerResult>();
		}

		protected LoginHandler(IActionCenterProvider actionCenter) : this(new T(), actionCenter)
		{
		}

		public bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false)
		{
			_consumerLoginAction.WizardEnabled = false;
			loginResult = null;
			if (!CanAutoLogin(allowAutoLogin))
			{
				Log.Debug("Autologin not possible");
				return false;
			}

			_autoStartOngoing = true;
			DefaultActionData(_consumerLoginAction);
			if (displayAction)
			{
				RequestNewInput(_consumerLoginAction, true);
			}

			ActionCenter.StatusMessage = AutoLoginText(_consumerLoginAction);

			// Runs synchronously, so the task is complete here only if the handler finished or
			// required processing without user input.
			HandleInput(_consumerLoginAction);

			_autoStartOngoing = false;
			if (!displayAction)
			{
				// When the action was not displayed, errors set by the attempt are cleared so they
				// don't appear on the next prompt.
				RemoveErrorMessagesInternal(_consumerLoginAction);
			}

			// If HandleInput only asked for input, the task is still pending and auto login
			// reports failure.
			if (!_taskSource.Task.IsCompleted)
			{
				Log.Debug("Task could not complete on autologin");
				return false;
			}

			loginResult = _taskSource.Task.Result;

			Log.Debug($"Task completed on autologin with next state '{loginResult}'");
			return true;
		}

		public virtual void CheckPrerequisites()
		{
		}

		/// <summary>
		/// Set action and start loop to call and receive notifications from listener.
		/// </summary>
		public Task<LoginHandlerResult> Start(ErrorMessage errorMessage = null, ErrorMessage logoutErrorMessage = null)
		{
			Log.Info("User input required for '" + GetType().Name + "'.");
			var action = _consumerLoginAction;
			action.ErrorMessage = errorMessage;
			action.LogoutErrorMessage = logoutErrorMessage;
			DefaultActionData(_consumerLoginAction);

			// Set when DefaultActionData already finished the handler, so the completed task is
			// returned without subscribing or prompting.
			if (action.GotoAuthentication)
			{
				return _taskSource.Task;
			}

			action.OnUserInput += HandleInputLoginAction;

			action.OnCancel += HandleCancelLoginAction;

			RequestNewInput(_consumerLoginAction);
			// The logout error goes out with this first request only and is cleared afterwards so
			// later requests don't carry it.
			action.LogoutErrorMessage = null;

			return _taskSource.Task;
		}

		public Task<LoginHandlerResult> Process()
		{
			// to avoid double remove.
			RemoveErrorMessagesInternal(_consumerLoginAction);
			// The previous task was completed with NeedsProcessing; without a new source,
			// TrySetResult in Finish would be ignored and the new outcome lost.
			_taskSource = new TaskCompletionSource<LoginHandlerResult>();
			HandleInput(_consumerLoginAction);
			return _taskSource.Task;
		}

		private void HandleInputLoginAction()
		{
			var action = _consumerLoginAction;
			// Navigation flags take priority over entered data and are checked in this order.
			if (action.GotoDisplayName)
			{
				Log.Debug("GotoDisplayName");
				Finish(new LoginHandlerResult(LoginState.DisplayName));
				return;
			}

			if (action.GotoControllerUrl)
			{
				Log.Debug("GotoControllerUrl");
				Finish(new LoginHandlerResult(LoginState.ControllerUrl));
				return;
			}

			if (action.GotoProvider)
			{
				Log.Debug("GotoIdentityProvider");
				Finish(new LoginHandlerResult(LoginState.IdentityProvider));
				return;
			}

			Log.Debug("Process new action data");
			// Shows the action as authenticating, then signals through the task that Process must
			// run.
			RequestNewInput(_consumerLoginAction, true);
			RequireProcessing();
		}

		protected void RequireProcessing()
		{
			// TrySetResult leaves an already completed task unchanged.
			_taskSource.TrySetResult(new LoginHandlerResult(LoginState.NeedsProcessing));
		}

		private void HandleCancelLoginAction()
		{
			Log.Debug("Process cancel for action");
			RequestNewInput(_consumerLoginAction, true);
			HandleCancel(_consumerLoginAction);
		}

		public void Finish(LoginState state)
		{
			Finish(new LoginHandlerResult(state));
		}

		protected void Finish(LoginHandlerResult result)
		{
			Log.Debug($"Finish handler with new state '{result.LoginState}'");
			var action = _consumerLoginAction;
			// Handlers are removed before completing so later UI events don't reach a finished
			// handler.
			action.OnUserInput -= HandleInputLoginAction;

			action.OnCancel -= HandleCancelLoginAction;

			CleanUp();

			ActionCenter.RemoveRequest(_consumerLoginAction, true);

			_taskSource.TrySetResult(result);
		}

		protected virtual void CleanUp()
		{
		}

		protected void RequestNewInput(T action, bool authenticating = false)
		{
			// During auto login only authenticating requests reach the UI; ordinary prompts from
			// HandleInput are dropped, leaving the task pending so AutoLogin returns false.
			if (_autoStartOngoing && !authenticating)
			{
				Log.Debug("No action data requested because autostart is ongoing");
				return;
			}

			Log.Debug("Request new data for action");
			action.Authenticating = authenticating;
			ActionCenter.RequestNewInput(action);
		}


		protected abstract bool CanAutoLogin(bool allowAutoLogin);
		protected abstract void HandleInput(T action);
		protected abstract void HandleCancel(T action);
		protected abstract void DefaultActionData(T action);
		protected abstract string AutoLoginText(T action);
		protected abstract void RemoveErrorMessages(T action);

		/// <summary>
		/// The base error is always cleared before the subclass clears its own fields.
		/// </summary>
		private void RemoveErrorMessagesInternal(T action)
		{
			action.ErrorMessage = null;
			RemoveErrorMessages(action);
		}

	}
}
