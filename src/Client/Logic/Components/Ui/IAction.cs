/*
 * A UI action the user answers. It is activated and deactivated, waits for input, takes Submit,
 * Cancel or Finish, and reports its ActionState through events. CreateContract builds a
 * LiveActionContract for an id, and SubmitResponse takes one back; error messages can be listed or
 * removed.
 */
namespace Shared.Client.Logic.Components.Ui
{
    using System;
    using System.Collections.Generic;
    using Shared.Client.App.Connection.LiveApps.Legacy.Contracts;
    using Types;

    public interface IAction
    {
        event OnStateChangeDelegate OnStateChange;
        /// <summary>
        /// A plain System.Action, unlike the other events, so it carries no state; read State after
        /// it fires.
        /// </summary>
        event Action OnStateUpdated;
        event OnUserInputDelegate OnUserInput;
        event OnCancelDelegate OnCancel;

        Type ContractType { get; }

        ActionState State { get; }

        ErrorMessage ErrorMessage { get; set; }
        ErrorMessage LogoutErrorMessage { get; set; }

        void Activate();

        void Deactivate();

        void Submit();
        void Cancel();
        void Finish();

        LiveActionContract CreateContract(string id);
        void SubmitResponse(LiveActionContract contract);

        void WaitForUserInput();

        List<ErrorMessage> GetErrorMessages();

        void RemoveErrorMessages();
    }

    /// <summary>
    /// WaitingForUserInput is 0, so it is the default state.
    /// </summary>
    public enum ActionState
    {
        WaitingForUserInput,
        UserInputReceived,
        Cancelled,
        Done
    }
    
    public delegate void OnActivateDelegate();
    public delegate void OnStateChangeDelegate(ActionState state);
    public delegate void OnUserInputDelegate();
    public delegate void OnDeactivateDelegate();
    public delegate void OnCancelDelegate();
}
