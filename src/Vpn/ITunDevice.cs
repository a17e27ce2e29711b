/*
 * Contract for a tunnel device. It writes packets with an explicit length and takes per-site
 * gateway status with an SslErrorCode and protocol version. It can also restart and send a text
 * message to a site.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Openssl;

namespace Shared.Vpn
{
    /// <summary>
    /// Implicit values: Down 0, Connected 1, Up 2.
    /// </summary>
    public enum TunSiteStatus
    {
        Down,
        Connected,
        Up
    }

    public interface ITunDevice
    {
        bool WritePacket(byte[] pkt, int len);
        void SetSiteStatus(
            string site, string gwid, string gwhost, string gwip, TunSiteStatus status, SslErrorCode error,
            int protocolVersion);
        void Restart();
        void SendTo(string site, string msg);
    }
}
