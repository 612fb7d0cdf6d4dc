// Stand-in for the RFID server host's provider API: the event model that a device raises.
using System;
using System.Collections.Generic;

namespace Microsoft.SensorServices.Rfid
{
    public enum TagType
    {
        Barcode
    }

    public enum EventLevel
    {
        Warning
    }

    public enum SourceType
    {
        Antenna
    }

    public class VendorSpecificInformation : Dictionary<string, object>
    {
    }

    public class TagDataSelector
    {
        public bool IsId { get; set; }
        public bool IsTime { get; set; }
        public bool IsType { get; set; }
        public bool IsData { get; set; }
        public bool IsNumberingSystemIdentifier { get; set; }
    }

    public class TagReadEvent
    {
        /// <summary>
        /// This stub keeps only TagId and Source, with empty vendor data. Type, data, time,
        /// numbering system identifier and selector are dropped, unlike the host's TagReadEvent,
        /// which exposes them.
        /// </summary>
        public TagReadEvent(byte[] tagId, TagType type, byte[] data, string source, DateTime time, string numberingSystemIdentifier, TagDataSelector selector)
        {
            TagId = tagId;
            Source = source;
            VendorSpecificData = new VendorSpecificInformation();
        }

        public byte[] TagId { get; private set; }
        public string Source { get; private set; }
        public VendorSpecificInformation VendorSpecificData { get; private set; }
    }

    public class EventType
    {
        public EventType(int id, string description)
        {
        }
    }

    public class VendorDefinedEvent
    {
        public VendorDefinedEvent(string name, EventType type, VendorSpecificInformation data)
        {
            Name = name;
            VendorSpecificData = data;
        }

        public string Name { get; private set; }
        public VendorSpecificInformation VendorSpecificData { get; private set; }
        public DateTime Time { get; set; }
        public string Source { get; set; }
        public string DeviceName { get; set; }
    }

    public class CommunicationNormalEvent
    {
        public CommunicationNormalEvent(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class CommunicationErrorEvent
    {
        public CommunicationErrorEvent(EventLevel level, string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    public class DeviceConnectionDownEvent
    {
        public DeviceConnectionDownEvent(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
