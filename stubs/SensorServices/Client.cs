// Stand-in for the RFID server host's provider API: how a device is reached and signed in to.
using System.Security;

namespace Microsoft.SensorServices.Rfid.Client
{
    public abstract class TransportSettings
    {
    }

    public class TcpTransportSettings : TransportSettings
    {
        public TcpTransportSettings(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
    }

    public class ConnectionInformation
    {
        public ConnectionInformation(string providerName, TransportSettings transportSettings)
        {
            ProviderName = providerName;
            TransportSettings = transportSettings;
        }

        public string ProviderName { get; private set; }
        public TransportSettings TransportSettings { get; private set; }
    }

    public class DeviceInformation
    {
        /// <summary>
        /// This stub drops the description, which the host's DeviceInformation keeps as
        /// Description.
        /// </summary>
        public DeviceInformation(string deviceId, ConnectionInformation connectionInformation, string description)
        {
            DeviceId = deviceId;
            ConnectionInformation = connectionInformation;
        }

        public string DeviceId { get; private set; }
        public ConnectionInformation ConnectionInformation { get; private set; }
    }

    public abstract class AuthenticationInformation
    {
    }

    public class UserNameAuthenticationInformation : AuthenticationInformation
    {
        public UserNameAuthenticationInformation(string userName, SecureString password)
        {
            UserName = userName;
            Password = password;
        }

        public string UserName { get; private set; }
        public SecureString Password { get; private set; }
    }
}
