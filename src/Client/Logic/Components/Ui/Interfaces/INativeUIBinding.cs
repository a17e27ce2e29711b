/*
 * Bridge to the native UI. It sets a route, updates the native menu with a status and user name,
 * checks and launches OTP or scanner intents, and hides the navigation bar. Each launch call has a
 * can-launch check beside it.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public interface INativeUIBinding
    {
        void SetRoute(string route);
        void UpdateNativeMenu(string status, string username);
        bool HasOtpApp();
        bool CanLaunchOtpIntent(string intent);
        void LaunchOtpIntent(string intent);
        bool CanLaunchScannerIntent();
        void LaunchScannerIntent();
        void HideNavigationBar();
    }
}
