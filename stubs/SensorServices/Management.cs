// Stand-in for the RFID server host's provider API: what a device can do.
namespace Microsoft.SensorServices.Rfid.Management
{
    public enum DeviceCapability
    {
        CommunicationErrorEvent,
        DeviceClosedEvent,
        GetCurrentPropertyProfile,
        GetDefaultPropertyProfile,
        ApplyPropertyProfile,
        GetProperty,
        SetProperty,
        GetTags,
        Reboot,
        TagReadNotification
    }

    public class FirmwareComparisonInformation
    {
    }
}
