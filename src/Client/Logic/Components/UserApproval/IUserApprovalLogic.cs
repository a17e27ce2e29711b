/*
 * Single call that shows a user approval when the implementation decides it is needed.
 */
namespace Shared.Client.Logic.Components.UserApproval
{
    public interface IUserApprovalLogic
    {
        void ShowUserApprovalIfNeeded();
    }
}
