/*
 * A message-of-the-day item for the user after login. GetFullScreen marks it for full-screen
 * display, which is how login queues it.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string message)
        {
            Message = message;
        }

        public static MotdConsumable GetFullScreen(string message)
        {
            return new MotdConsumable(message) { ShowFullscreen = true };
        }

        public string Message { get; set; }

        public bool ShowFullscreen { get; set; }
    }
}
