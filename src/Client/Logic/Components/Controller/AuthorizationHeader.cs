/*
 * Data holder for an Authorization header value sent with controller requests.
 */
namespace Shared.Client.Logic.Components.Controller
{
    public class AuthorizationHeader
    {
        public string Authorization { get; set; }
    }
}
