namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Two service-configuration operations: mark the config as renewed, or reload it.
    /// </summary>
    public interface IServiceConfigHandler
    {
        void SetConfigRenewed();
        void Reload();
    }
}
