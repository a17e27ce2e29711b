/*
 * Supplies localized titles and text for client notifications, with each property fetching its key
 * through I18NHelper.Localize.
 */
namespace Shared.Client.Resources
{
    /// <summary>
    /// Values are looked up again on every read, so they follow the current language and read as ""
    /// for keys absent from the bundle.
    /// </summary>
    public static class NotificationMessages
    {
        public static string NewRemedyMessages => I18NHelper.Localize("Notification.NewRemedyMessages");
        public static string TouchToTakeaction => I18NHelper.Localize("Notification.TouchToTakeaction");
        public static string DisplayMessageTitle => I18NHelper.Localize("Notification.DisplayMessageTitle");
        public static string EnterPasswordCredentialsTitle => I18NHelper.Localize("Notification.EnterPasswordCredentialsTitle");
        public static string EnterPasswordTitle => I18NHelper.Localize("Notification.EnterPasswordTitle");
        public static string ReasonTitle => I18NHelper.Localize("Notification.ReasonTitle");
        public static string OtpTitle => I18NHelper.Localize("Notification.OtpTitle");
        public static string ReauthenticateTitle => I18NHelper.Localize("Notification.ReauthenticateTitle");
    }
}
