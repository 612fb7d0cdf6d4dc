// Stand-in for the RFID server host's provider API: the host's logger, handed to a provider in its context.
namespace Microsoft.SensorServices.Rfid.Utilities
{
    public interface ILogger
    {
    }
}
