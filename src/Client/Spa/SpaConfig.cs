namespace Shared.Client.Spa
{
    /// <summary>
    /// Single-packet-authorization key of a controller: the key's name and the key itself.
    /// </summary>
    public class SpaConfig
    {
        public const string DefaultMode = "udp-tcp";

        public string Name { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// The SPA config compiled into the client. This build carries none, so the client knocks only
        /// when a setup config gave it a key.
        /// </summary>
        public static SpaConfig BuiltIn()
        {
            return null;
        }

        /// <summary>
        /// A config without a key knocks in no mode, as OpenSslSocket does without a SPA config.
        /// </summary>
        public SpaConfigWithMode ToSpaConfig()
        {
            return new SpaConfigWithMode { Mode = Key == null ? "none" : DefaultMode, Name = Name, Key = Key };
        }
    }
}
