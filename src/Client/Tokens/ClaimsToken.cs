namespace Shared.Client.Tokens
{
    /// <summary>
    /// A claims token as received (sent back unchanged) together with what was read from it.
    /// </summary>
    public class ClaimsToken
    {
        public ClaimsToken(string token, ClaimsTokenInfo info)
        {
            Token = token;
            Info = info;
        }

        public string Token { get; }

        public ClaimsTokenInfo Info { get; }

        public override string ToString()
        {
            // The raw token is left out, so logging this does not expose it.
            return Info.ToString();
        }
    }
}
