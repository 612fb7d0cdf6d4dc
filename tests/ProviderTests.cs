/*
 * Checks the provider and device proxy jobs that need no running server: metadata, discovery
 * events, read-only provider properties, the device's description of itself, and command answers
 * while unconnected. NewDevice initialises a provider with an empty property profile and asks it
 * for a device at localhost on a given port; DeviceTests reuses it for its connected tests. Port
 * 7001 here is only an address and is never connected to.
 */
using System;
using System.Collections.Generic;
using Microsoft.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Management;
using Xunit;

namespace TalraLia.Tests
{
    // The jobs that need no Zone Manager, through TalraLiaDeviceProvider as a host uses it.
    public class ProviderTests
    {
        /// <summary>
        /// A command type the device has no handling for, used to get FunctionUnsupported back.
        /// </summary>
        class UnhandledCommand : Command
        {
        }

        [Fact]
        public void MetadataDescribesProviderAndDevices()
        {
            ProviderMetadata metadata = TalraLiaDeviceProvider.GetProviderMetadata();

            Assert.Equal("SolriLin Inc.", metadata.ProviderInformation.Vendor);
            // The reported version is expected to follow the provider assembly's own version.
            Assert.Equal(typeof(TalraLiaDeviceProvider).Assembly.GetName().Version.ToString(), metadata.ProviderInformation.Version);
            // Assert.Equal compares these sequences element by element, so the capabilities must
            // come in this order.
            Assert.Equal(new ProviderCapability[] { ProviderCapability.TcpTransport, ProviderCapability.UserNamePasswordAuthentication,
                ProviderCapability.TriggeredDiscovery, ProviderCapability.Discovery }, metadata.Capabilities);
            Assert.Equal(new PropertyKey[] { new PropertyKey("General", "Name"), new PropertyKey("General", "Description") },
                metadata.ProviderPropertyMetadata.Keys);
            // Seven device property keys in all, the same count GetPropertyMetadata(null) gives
            // below.
            Assert.Equal(7, metadata.DevicePropertyMetadata.Count);
            Assert.Equal(typeof(int), metadata.DevicePropertyMetadata[new PropertyKey("Command", "Request Timeout")].Type);
        }

        [Fact]
        public void DiscoveryAnnouncesLocalZoneManagerToSubscribers()
        {
            TalraLiaDeviceProvider provider = new TalraLiaDeviceProvider();
            provider.Init(new RfidProviderContext(null), "TalraLia", new PropertyProfile());
            // Called before any handler is attached, so whatever it raises is not counted.
            provider.StartDiscovery();
            List<DiscoveryEventArgs> found = new List<DiscoveryEventArgs>();
            provider.DiscoveryEvent += (sender, args) => found.Add(args);

            // With the handler attached, this call and the trigger account for the two expected
            // events; StopDiscovery is expected to add none.
            provider.StartDiscovery();
            provider.TriggerDiscovery();
            provider.StopDiscovery();

            Assert.Equal(2, found.Count);
            foreach (DiscoveryEventArgs args in found)
            {
                TcpTransportSettings settings = (TcpTransportSettings)args.DeviceInformation.ConnectionInformation.TransportSettings;
                Assert.Equal("LocalZoneManager", args.DeviceInformation.DeviceId);
                Assert.Equal("LocalZoneManager", args.DeviceProperties[new PropertyKey("General", "Name")]);
                // The announced address is fixed and does not depend on any device created
                // elsewhere.
                Assert.Equal("localhost:6580", settings.Host + ":" + settings.Port);
                Assert.Equal("TalraLia", args.DeviceInformation.ConnectionInformation.ProviderName);
            }
        }

        [Fact]
        public void ProviderPropertiesAreReadOnly()
        {
            TalraLiaDeviceProvider provider = new TalraLiaDeviceProvider();
            RfidProviderException ex = Assert.Throws<RfidProviderException>(
                () => provider.SetProviderProperty(new EntityProperty(new PropertyKey("General", "Name"), "other")));
            // ErrorCode on the exception is a string, so it is compared with the enum's name.
            Assert.Equal(ErrorCode.InvalidParameter.ToString(), ex.ErrorCode);
        }

        [Fact]
        public void DeviceDescribesItself()
        {
            PhysicalDeviceProxy device = NewDevice(7001);

            // The DeviceId is built as host:port from the transport settings.
            Assert.Equal("localhost:7001", device.DeviceInformation.DeviceId);
            Assert.Contains(DeviceCapability.DeviceClosedEvent, device.GetDeviceCapabilities());
            Assert.Equal(10, device.GetDeviceCapabilities().Count);
            // Group names are expected in exactly this order.
            Assert.Equal(new string[] { "General", "Source", "Notification", "Command" }, device.GetPropertyGroupNames());
            Assert.Equal(new PropertyKey[] { new PropertyKey("General", "Description"), new PropertyKey("General", "Vendor") },
                device.GetPropertyMetadata("General").Keys);
            // A null group name asks for the metadata of all groups, seven keys in total.
            Assert.Equal(7, device.GetPropertyMetadata(null).Count);
            Assert.Equal(new string[] { "no-match" }, device.GetSources().Keys);
        }

        [Fact]
        public void CommandsWhileNotConnectedAnswerCommunicationError()
        {
            PhysicalDeviceProxy device = NewDevice(7001);
            List<ResponseEventArgs> responses = new List<ResponseEventArgs>();
            device.CmdResponseEvent += (sender, args) => responses.Add(args);
            PropertyKey key = new PropertyKey("General", "Description");

            // Five different command kinds, each answered with a CommunicationError response
            // rather than an exception.
            device.SendMessage(new GetCurrentPropertyProfileCommand());
            device.SendMessage("no-match", new GetDefaultPropertyProfileCommand());
            device.SendMessage(new ApplyPropertyProfileCommand(new PropertyProfile()));
            device.SendMessage(new GetPropertyCommand(key));
            device.SendMessage(new SetPropertyCommand(new EntityProperty(key, "x")));

            // A count of 5 shows each SendMessage raised exactly one response by the time it
            // returned.
            Assert.Equal(5, responses.Count);
            Assert.All(responses, args => Assert.Equal(ErrorCode.CommunicationError, args.CommandError.ErrorCode));
        }

        [Fact]
        public void OtherCommandsAndFirmwareCheckAreUnsupported()
        {
            PhysicalDeviceProxy device = NewDevice(7001);
            ResponseEventArgs response = null;
            device.CmdResponseEvent += (sender, args) => response = args;

            device.SendMessage(new UnhandledCommand());
            // The firmware check throws, while the unhandled command answers through the response
            // event instead.
            RfidProviderException ex = Assert.Throws<RfidProviderException>(() => device.CheckFirmwareCompatibility("firmware.bin"));

            Assert.Equal(ErrorCode.FunctionUnsupported, response.CommandError.ErrorCode);
            Assert.Equal(ErrorCode.FunctionUnsupported.ToString(), ex.ErrorCode);
        }

        internal static PhysicalDeviceProxy NewDevice(int port)
        {
            TalraLiaDeviceProvider provider = new TalraLiaDeviceProvider();
            provider.Init(new RfidProviderContext(null), "TalraLia", new PropertyProfile());
            // The connection names the same provider name that was given to Init.
            return provider.GetDevice(new ConnectionInformation("TalraLia", new TcpTransportSettings("localhost", port)));
        }
    }
}
