namespace Shared.Client.DeviceClaims.Interfaces
{
    /// <summary>
    /// Identity of this device as sent with every sign-in.
    /// </summary>
    public class DeviceInfo
    {
        public string DeviceId { get; set; }

        public string MachineName { get; set; }

        public string Platform { get; set; }

        public override string ToString()
        {
            return $"DeviceId: {DeviceId}, MachineName: {MachineName}, Platform: {Platform}";
        }
    }
}
