namespace Shared.Proxy
{
    public interface IProxyAutoConfig
    {
        void SetOsProxyConfig(OsProxyConfig config);
        OsProxyConfig GetOsProxyConfig();
    }
}
