using System;
using System.Collections.Generic;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Types;
using Shared.Debug;
using Shared.FIDO2;
using IRemedyConsumer = Shared.Client.Logic.Components.UserAction.Interfaces.IRemedyConsumer;
using IRemedyActionHandler = Shared.Client.Logic.Components.UserAction.Interfaces.IRemedyActionHandler;

namespace Shared.Client.Logic.Components.UserAction
{
	/// <summary>
	/// Logic component that handles the life cycle of an user action.
	/// 
	/// A user action is created by the creation of some object that needs
	/// input from the user to complete. It will be added to a queue, and then
	/// processed by the different registered handlers, and put into a less
	/// generic format, that is then sent to the UI. When a response is sent back
	/// from the UI the conversion is again done in the opposite direction. 
	/// </summary>
	public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider
	{
		/// <summary>
		/// Defines the possible status of this component
		/// </summary>
		public LogicStatus Status { get; } = LogicStatus.Idle;

		private readonly IActionCenterProvider _actionCenterProvider;
		private readonly IdentityProvider _identityProvider;
		private readonly IRemedyActionHandler _remedyActionHandler;
		/// <summary>
		/// Every handler in the list receives this same queue indirectly through EnqueueAction, so
		/// actions from all handlers are processed in one first-in, first-out order.
		/// </summary>
		private readonly Queue<IUserAction> _actionProcessingQueue;
		/// <summary>
		/// Doubles as the lock object for identifier reservation and for the end listener, so both
		/// are guarded by one monitor.
		/// </summary>
		private readonly BiDirectionalDictionary<IUserAction> _usedActionIdentifiers;
		private readonly List<UserActionLifeCycleHandler> _handlers;
		private readonly ProviderHandlerFactory _providerHandlerFactory;


		private IUserActionEndListener _userActionEndListener;
		private int _actionIdentifier;

		public IFIDO2Communication FIDO2Communication { get; private set; }

		public UserActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenterProvider actionCenterProvider, IRemedyActionHandler remedyActionHandler,
			IUntrustedClaimsHandler untrustedClaimsHandler, ProviderHandlerFactory providerHandlerFactory, IFIDO2Communication fido2Communication)
		{
			_identityProvider = identityProvider;
			_remedyActionHandler = remedyActionHandler;
			_actionCenterProvider = actionCenterProvider;

			_usedActionIdentifiers = new BiDirectionalDictionary<IUserAction>();
			_actionProcessingQueue = new Queue<IUserAction>();
			_providerHandlerFactory = providerHandlerFactory;
			FIDO2Communication = fido2Communication;

			var otpHandler = new OtpRemedyHandler(this);
			var displayMessageHandler = new DisplayMessageRemedyHandler(this);
			var reasonHandler = new ReasonRemedyHandler(this, untrustedClaimsHandler);
			var passwordHandler = new PasswordRemedyHandler(this);
			var passwordWarningHandler = new PasswordWarningRemedyHandler(this);
			var motdHandler = new MOTDHandler(this);
			// Consume and Process walk this list in order, so a handler earlier in the list always
			// sees a consumable or action before the later ones.
			_handlers = new List<UserActionLifeCycleHandler>
			{
				otpHandler,
				displayMessageHandler,
				reasonHandler,
				passwordHandler,
				passwordWarningHandler,
				motdHandler
			};
		}

		/// <summary>
		/// Consumes first and only then installs the listener. An identifier released during
		/// Consume therefore finishes the previous listener, not this new one.
		/// </summary>
		public void CreateUserInteraction(IUserActionConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props)
		{
			Consume(userActionConsumable, props);

			lock (_usedActionIdentifiers)
			{
				TryRemoveExisting();
				_userActionEndListener = userActionListener;
			}
		}

		/// <summary>
		/// Clears the listener without calling it, so a replaced interaction never receives
		/// UserActionFinished.
		/// </summary>
		public void TryRemoveExisting()
		{
			lock (_usedActionIdentifiers)
			{
				_userActionEndListener = null;
			}
		}

		/// <summary>
		/// Callers must hold the _usedActionIdentifiers lock. Clearing after the call makes sure
		/// the listener is notified at most once.
		/// </summary>
		private void FinishUserActionListener()
		{
			_userActionEndListener?.UserActionFinished();
			_userActionEndListener = null;
		}

		/// <summary>
		/// Entry point for consuming and doing something with the consumable.
		/// </summary>
		/// <param name="consumables">The objects to consume</param>
		public void Consume(IEnumerable<IConsumable> consumables, ConsumableProperties props = null)
		{
			// A null sequence is ignored rather than thrown on, so callers can pass optional
			// results straight through.
			if (consumables == null)
			{
				return;
			}

			foreach (var consumable in consumables)
			{
				Consume(consumable, props);
			}
		}

		public void Consume(IConsumable action)
		{
			Consume(action, null);
		}

		/// <summary>
		/// Entry point for consuming and doing something with the consumable.
		/// The consumable is passed down through all our registered handlers.
		/// </summary>
		/// <param name="action">The item to consume</param>
		public void Consume(IConsumable action, ConsumableProperties props)
		{
			foreach (var handler in _handlers)
			{
				handler.Consume(action, props);
			}
		}

		/// <summary>
		/// Process a user action, meaning that it will instruct the user what to do by, for instance,
		/// displaying a timed Otp or prompt a password. This will process all the user actions in the 
		/// queue. The queue will be filled by our handlers, that create a user action when a remedy is
		/// added to the status message received from the realm.
		/// </summary>
		public void Process(Time currentTime)
		{
			// Only one action is dequeued per call. With three queued actions, three Process calls
			// are needed to drain the queue.
			if (_actionProcessingQueue.Count <= 0)
			{
				return;
			}

			var action = _actionProcessingQueue.Dequeue();
			// Errors from an earlier attempt are cleared and the UI is asked for fresh input
			// before the handlers see the action.
			RemoveError(action);
			Log.Debug($"{action.GetType().Name}: {action}");
			foreach (var handler in _handlers)
			{
				handler.Process(action);
			}
		}

		/// <summary>
		/// Post-increment means the first identifier is 0. Access is not locked, and after
		/// int.MaxValue it wraps to a negative value.
		/// </summary>
		public int GenerateActionIdentifier()
		{
			return _actionIdentifier++;
		}

		private void RemoveError(IAction action)
		{
			action.RemoveErrorMessages();
			_actionCenterProvider.RequestNewInput(action);
		}

		/// <summary>
		/// Reserves id for action. Returns false and gives back the current holder when id is
		/// already taken, so two actions never share an identifier.
		/// </summary>
		public bool LockActionIdentifier(IUserAction action, string id, out IUserAction existingUserAction)
		{
			lock (_usedActionIdentifiers)
			{
				if (_usedActionIdentifiers.GetObjectFromId(id, out existingUserAction))
				{
					return false;
				}

				_usedActionIdentifiers.AddObject(action, id);
				return true;
			}
		}

		public void ReleaseActionIdentifier(IUserAction action)
		{
			lock (_usedActionIdentifiers)
			{
				// Releasing an action that holds no identifier is a no-op and does not fire the
				// end listener.
				if (!_usedActionIdentifiers.ObjectExists(action))
				{
					return;
				}

				FinishUserActionListener();
				_usedActionIdentifiers.DeleteObject(action);
			}
		}

		public void EnqueueAction(IUserAction action)
		{
			_actionProcessingQueue.Enqueue(action);
		}

		public void RequestNewInput(IAction action, bool processing = false)
		{
			switch (action)
			{
				// Only user actions carry the Processing flag. Other actions are forwarded to the
				// UI unchanged.
				case IUserAction userAction:
					userAction.Processing = processing;
					break;
			}
			_actionCenterProvider.RequestNewInput(action);
		}

		public void RemoveRequest(IAction action)
		{
			_actionCenterProvider.RemoveRequest(action, false);
		}

		public ProviderHandler CreateProviderHandlerFromProvider(IdentityProvider provider)
		{
			return _providerHandlerFactory.CreateProviderHandler(_actionCenterProvider, provider);
		}

		public ProviderHandler CreateProviderHandler(Guid providerId)
		{
			IdentityProvider provider;
			// Guid.Empty selects the identity provider this component was built with, instead of
			// looking one up.
			if (providerId != Guid.Empty)
			{
				provider = _remedyActionHandler.FetchIdentityProviderById(providerId);
			}
			else
			{
				provider = _identityProvider;
			}
			if (provider == null)
			{
				Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
				// Callers must handle a null handler when the provider cannot be resolved.
				return null;
			}

			return CreateProviderHandlerFromProvider(provider);
		}

		public void ValidateOtp(OtpRequestInformation otpInfo, ref bool canceled)
		{
			_remedyActionHandler.ValidateOtp(_identityProvider, otpInfo, ref canceled);
		}

		public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
		{
			return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
		}

		public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage)
		{
			return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
		}
	}
}
