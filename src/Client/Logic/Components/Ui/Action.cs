/*
 * Base class for a UI action bound to one contract type. It tracks a state that moves between
 * waiting for input, input received, done and cancelled, and raises events as that state changes.
 * CreateContract(id) builds an outgoing contract from the subclass and stamps it with the id and
 * error data. SubmitResponse casts an incoming contract back to the subclass type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Ui
{
	public abstract class Action<TContract> : IAction where TContract : LiveActionContract
	{
		public Type ContractType => typeof(TContract);
		public event OnStateChangeDelegate OnStateChange;
		public event System.Action OnStateUpdated;
		public event OnActivateDelegate OnActivate;
		public event OnDeactivateDelegate OnDeactivate;
		public event OnUserInputDelegate OnUserInput;
		public event OnCancelDelegate OnCancel;

		protected Action()
		{
			_state = ActionState.WaitingForUserInput;
		}

		abstract internal TContract CreateContract();
		protected abstract void SubmitResponse(TContract contract);

		private ActionState _state;

		public ActionState State
		{
			get
			{
				return _state;
			}
			private set
			{
				// OnStateChange fires on every assignment, even when the value is unchanged;
				// OnStateUpdated and OnUserInput fire only on a real change, so calling Submit
				// twice raises OnUserInput once.
				OnStateChange?.Invoke(value);

				if (_state != value)
				{
					_state = value;

					OnStateUpdated?.Invoke();

					if (_state == ActionState.UserInputReceived)
					{
						OnUserInput?.Invoke();
					}
				}
			}
		}

		public ErrorMessage ErrorMessage { get; set; }
		public ErrorMessage LogoutErrorMessage { get; set; }

		public LiveActionContract CreateContract(string id)
		{
			var contract = CreateContract();
			// The error text is sent only when ErrorMessage holds an error; otherwise the contract
			// gets an empty string.
			var message = ErrorMessage.HasError(ErrorMessage) ? ErrorMessage.ToString() : "";
			
			Log.Trace($"[Contract: errormessage '{message}']");
			contract.ErrorMessage = message;
			contract.Id = id;
			// HasError checks every error a subclass reports through GetErrorMessages, not just
			// ErrorMessage.
			contract.HasError = GetErrorMessages().Any(ErrorMessage.HasError);

			return contract;
		}

		/// <summary>
		/// Get all the errors that can affect this action. Derived
		/// classes that have errors for different parts should override this to
		/// add these.
		/// </summary>
		/// <returns>List of all the errors</returns>
		public virtual List<ErrorMessage> GetErrorMessages()
		{
			return new List<ErrorMessage> { ErrorMessage };
		}

		/// <summary>
		/// Resets the error messages, happens when re-requesting user input to
		/// make sure old errors are cleared from request to request.
		/// </summary>
		public virtual void RemoveErrorMessages()
		{
			ErrorMessage = null;
		}

		public void Finish()
		{
			State = ActionState.Done;
		}

		public void Activate()
		{
			OnActivate?.Invoke();
		}

		public void Deactivate()
		{
			OnDeactivate?.Invoke();
		}

		public void Submit()
		{
			State = ActionState.UserInputReceived;
		}

		public void Cancel()
		{
			State = ActionState.Cancelled;
			OnCancel?.Invoke();
		}

		public void WaitForUserInput()
		{
			State = ActionState.WaitingForUserInput;
		}

		public void SubmitResponse(LiveActionContract response)
		{
			try
			{
				// A response of another contract type is logged and dropped rather than rethrown.
				SubmitResponse((TContract)response);
			}
			catch (InvalidCastException e)
			{
				Log.Error($"Not the expected contract type {typeof(TContract)}, was: {response.GetType()} - {e.Message}");
			}
		}

		public void ResetEvents()
		{
			OnCancel = null;
			OnUserInput = null;
		}
	}
}
