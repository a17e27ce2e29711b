namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    using Shared.Client.Logic.Components.Ui.ProviderActions;

    /// <summary>
    /// Fills OTP actions with seed data.
    /// </summary>
    public interface IOtpSeed
    {
        void InitializeAction(OtpAction action, OtpRemedyHandler handler);

        void DefaultActionData(OnBoardingOtpAction action);
    }
}
