using Newtonsoft.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// User name and password for a credentials provider.
    /// </summary>
    public class Credentials
    {
        public Credentials()
        {
        }

        [JsonConstructor]
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }

        public string Password { get; }

        public override string ToString()
        {
            // The password is never printed.
            return $"Username: {Username}";
        }
    }
}
