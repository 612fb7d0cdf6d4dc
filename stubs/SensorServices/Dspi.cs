// Stand-in for the RFID server host's provider API: the provider and device contracts, the commands
// and their answers, the notifications and the property metadata.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.SensorServices.Rfid;
using Microsoft.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Management;
using Microsoft.SensorServices.Rfid.Utilities;

namespace Microsoft.SensorServices.Rfid.Dspi
{
    public abstract class DeviceProvider
    {
        public abstract void Init(RfidProviderContext providerContext, string providerName, PropertyProfile providerInitParameters);
        public abstract PhysicalDeviceProxy GetDevice(ConnectionInformation connectionInformation);
        public abstract void Shutdown();
        public abstract event EventHandler<NotificationEventArgs> ProviderNotificationEvent;
        public abstract void SetProviderProperty(EntityProperty property);
        public abstract event EventHandler<DiscoveryEventArgs> DiscoveryEvent;
        public abstract void StartDiscovery();
        public abstract void StopDiscovery();
        public abstract void TriggerDiscovery();
    }

    public abstract class PhysicalDeviceProxy
    {
        public abstract void SetupConnection(AuthenticationInformation authInfo);
        public abstract bool IsConnectionAlive();
        public abstract void Close();
        public abstract void SendMessage(string sourceName, Command command);
        public abstract void SendMessage(Command command);
        public abstract event EventHandler<ResponseEventArgs> CmdResponseEvent;
        public abstract event EventHandler<NotificationEventArgs> DeviceNotificationEvent;
        public abstract Collection<DeviceCapability> GetDeviceCapabilities();
        public abstract Collection<string> GetPropertyGroupNames();
        public abstract Dictionary<PropertyKey, RfidDevicePropertyMetadata> GetPropertyMetadata(string propertyGroupName);
        public abstract Dictionary<string, PropertyProfile> GetSources();
        public abstract DeviceInformation DeviceInformation { get; }
        public abstract FirmwareComparisonInformation CheckFirmwareCompatibility(string firmwareLocation);
        public abstract void Reboot();
    }

    public class RfidProviderContext
    {
        public RfidProviderContext(ILogger logger)
        {
            Logger = logger;
        }

        public ILogger Logger { get; private set; }
    }

    public class PropertyKey
    {
        public PropertyKey(string groupName, string propertyName)
        {
            GroupName = groupName;
            PropertyName = propertyName;
        }

        public string GroupName { get; private set; }
        public string PropertyName { get; private set; }

        // Keys are made anew wherever they are looked up, so they compare by group and name.
        public override bool Equals(object obj)
        {
            PropertyKey other = obj as PropertyKey;
            return other != null && other.GroupName == GroupName && other.PropertyName == PropertyName;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(GroupName, PropertyName);
        }

        public override string ToString()
        {
            return GroupName + "/" + PropertyName;
        }
    }

    public class PropertyProfile : Dictionary<PropertyKey, object>
    {
    }

    public class EntityProperty
    {
        public EntityProperty(PropertyKey key, object propertyValue)
        {
            Key = key;
            PropertyValue = propertyValue;
        }

        public PropertyKey Key { get; private set; }
        public object PropertyValue { get; private set; }
    }

    public abstract class Command
    {
    }

    public class GetCurrentPropertyProfileCommand : Command
    {
        public GetCurrentPropertyProfileResponse Response { get; set; }
    }

    public class GetCurrentPropertyProfileResponse
    {
        public GetCurrentPropertyProfileResponse(PropertyProfile propertyProfile)
        {
            PropertyProfile = propertyProfile;
        }

        public PropertyProfile PropertyProfile { get; private set; }
    }

    public class GetDefaultPropertyProfileCommand : Command
    {
        public GetDefaultPropertyProfileResponse Response { get; set; }
    }

    public class GetDefaultPropertyProfileResponse
    {
        public GetDefaultPropertyProfileResponse(PropertyProfile propertyProfile)
        {
            PropertyProfile = propertyProfile;
        }

        public PropertyProfile PropertyProfile { get; private set; }
    }

    public class GetTagsCommand : Command
    {
        public GetTagsResponse Response { get; set; }
    }

    public class GetTagsResponse
    {
        public GetTagsResponse(Collection<TagReadEvent> tags)
        {
            Tags = tags;
        }

        public Collection<TagReadEvent> Tags { get; private set; }
    }

    public class ApplyPropertyProfileCommand : Command
    {
        public ApplyPropertyProfileCommand(PropertyProfile propertyProfile)
        {
            PropertyProfile = propertyProfile;
        }

        public PropertyProfile PropertyProfile { get; private set; }
        public ApplyPropertyProfileResponse Response { get; set; }
    }

    public class ApplyPropertyProfileResponse
    {
    }

    public class GetPropertyCommand : Command
    {
        public GetPropertyCommand(PropertyKey propertyKey)
        {
            PropertyKey = propertyKey;
        }

        public PropertyKey PropertyKey { get; private set; }
        public GetPropertyResponse Response { get; set; }
    }

    public class GetPropertyResponse
    {
        public GetPropertyResponse(EntityProperty property)
        {
            Property = property;
        }

        public EntityProperty Property { get; private set; }
    }

    public class SetPropertyCommand : Command
    {
        public SetPropertyCommand(EntityProperty property)
        {
            Property = property;
        }

        public EntityProperty Property { get; private set; }
        public SetPropertyResponse Response { get; set; }
    }

    public class SetPropertyResponse
    {
    }

    public enum ErrorCode
    {
        InvalidParameter,
        CommunicationError,
        PropertyNotFound,
        FunctionUnsupported
    }

    public class CommandError
    {
        public CommandError(ErrorCode errorCode, string message, string errorName)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        public ErrorCode ErrorCode { get; private set; }
        public string Message { get; private set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(Command command)
        {
            Command = command;
        }

        public ResponseEventArgs(Command command, CommandError commandError)
        {
            Command = command;
            CommandError = commandError;
        }

        public Command Command { get; private set; }
        public CommandError CommandError { get; private set; }
    }

    public class Notification
    {
        public Notification(object notificationEvent)
        {
            Event = notificationEvent;
        }

        public object Event { get; private set; }
    }

    public class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(Notification notification)
        {
            Notification = notification;
        }

        public Notification Notification { get; private set; }
    }

    public class DiscoveryEventArgs : EventArgs
    {
        public DiscoveryEventArgs(DeviceInformation deviceInformation, PropertyProfile deviceProperties)
        {
            DeviceInformation = deviceInformation;
            DeviceProperties = deviceProperties;
        }

        public DeviceInformation DeviceInformation { get; private set; }
        public PropertyProfile DeviceProperties { get; private set; }
    }

    public enum ProviderCapability
    {
        TcpTransport,
        UserNamePasswordAuthentication,
        TriggeredDiscovery,
        Discovery
    }

    public class ProviderInformation
    {
        public ProviderInformation(string vendor, string description, string version)
        {
            Vendor = vendor;
            Description = description;
            Version = version;
        }

        public string Vendor { get; private set; }
        public string Description { get; private set; }
        public string Version { get; private set; }
    }

    public class VendorEntityKey
    {
    }

    public class VendorEntityMetadata
    {
    }

    public class ProviderMetadata
    {
        /// <summary>
        /// vendorEntityMetadata is dropped in this stub and no property gives it back, unlike the
        /// host's ProviderMetadata.
        /// </summary>
        public ProviderMetadata(ProviderInformation providerInformation, Collection<ProviderCapability> capabilities,
            Dictionary<PropertyKey, RfidProviderPropertyMetadata> providerPropertyMetadata,
            Dictionary<VendorEntityKey, VendorEntityMetadata> vendorEntityMetadata,
            Dictionary<PropertyKey, RfidDevicePropertyMetadata> devicePropertyMetadata)
        {
            ProviderInformation = providerInformation;
            Capabilities = capabilities;
            ProviderPropertyMetadata = providerPropertyMetadata;
            DevicePropertyMetadata = devicePropertyMetadata;
        }

        public ProviderInformation ProviderInformation { get; private set; }
        public Collection<ProviderCapability> Capabilities { get; private set; }
        public Dictionary<PropertyKey, RfidProviderPropertyMetadata> ProviderPropertyMetadata { get; private set; }
        public Dictionary<PropertyKey, RfidDevicePropertyMetadata> DevicePropertyMetadata { get; private set; }
    }

    public class RfidProviderPropertyMetadata
    {
        /// <summary>
        /// The body is empty in this stub, so none of the arguments is kept and the class has no
        /// properties. The host's class exposes the type, description, default and flags it is
        /// given.
        /// </summary>
        public RfidProviderPropertyMetadata(Type type, string description, object defaultValue, bool isReadOnly, bool isMandatory, bool isVendorDefined)
        {
        }
    }

    [Flags]
    public enum PropertyTargets
    {
        Device = 1,
        Source = 2
    }

    public class RfidDevicePropertyMetadata
    {
        /// <summary>
        /// isReadOnly, isVendorDefined and isAdvanced are dropped in this stub and have no
        /// properties, unlike the host's class, which exposes them along with the others.
        /// </summary>
        public RfidDevicePropertyMetadata(Type type, string description, PropertyTargets propertyTargets, object defaultValue,
            bool isReadOnly, bool isMandatory, bool isVendorDefined, bool isAdvanced)
        {
            Type = type;
            Description = description;
            PropertyTargets = propertyTargets;
            DefaultValue = defaultValue;
            IsMandatory = isMandatory;
        }

        public Type Type { get; private set; }
        public string Description { get; private set; }
        public PropertyTargets PropertyTargets { get; private set; }
        public object DefaultValue { get; private set; }
        public bool IsMandatory { get; private set; }
    }

    public static class GeneralPropertyGroup
    {
        public static readonly RfidDevicePropertyMetadata DescriptionMetadata = new RfidDevicePropertyMetadata(
            typeof(string), "A description of the device or source", PropertyTargets.Device | PropertyTargets.Source, "", false, false, false, false);
        public static readonly RfidDevicePropertyMetadata VendorMetadata = new RfidDevicePropertyMetadata(
            typeof(string), "The vendor of the device", PropertyTargets.Device, "", true, false, false, false);
    }

    public static class CommandPropertyGroup
    {
        public static readonly RfidDevicePropertyMetadata RequestTimeoutMetadata = new RfidDevicePropertyMetadata(
            typeof(int), "Milliseconds to wait for the device to answer a command", PropertyTargets.Device | PropertyTargets.Source, 2000, false, false, false, false);
    }

    public static class NotificationPropertyGroup
    {
        public static readonly RfidDevicePropertyMetadata EventModeMetadata = new RfidDevicePropertyMetadata(
            typeof(bool), "Whether the device sends notifications", PropertyTargets.Device | PropertyTargets.Source, true, false, false, false, false);
    }

    public static class SourcePropertyGroup
    {
        public static readonly RfidDevicePropertyMetadata EnabledMetadata = new RfidDevicePropertyMetadata(
            typeof(bool), "Whether the source is enabled", PropertyTargets.Source, true, false, false, false, false);
        public static readonly RfidDevicePropertyMetadata SystemEnabledMetadata = new RfidDevicePropertyMetadata(
            typeof(bool), "Whether the system has enabled the source", PropertyTargets.Source, true, true, false, false, false);
        public static readonly RfidDevicePropertyMetadata SourceTypeMetadata = new RfidDevicePropertyMetadata(
            typeof(SourceType), "The kind of source", PropertyTargets.Source, SourceType.Antenna, true, false, false, false);
    }

    public class RfidProviderException : Exception
    {
        public RfidProviderException()
        {
        }

        public RfidProviderException(string message) : base(message)
        {
        }

        public string ErrorCode { get; set; }
    }

    public class ConnectionFailedException : Exception
    {
        public ConnectionFailedException(string message) : base(message)
        {
        }
    }
}
