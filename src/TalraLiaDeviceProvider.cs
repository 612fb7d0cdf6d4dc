/*
 * Implements a device provider for the RFID device service provider interface. Init stores the
 * logger and provider name, and GetDevice wraps connection details in a TalraLiaDeviceProxy that
 * shares that logger. Discovery reports one fixed zone manager endpoint on the local machine
 * through DiscoveryEvent. Init must run before discovery or GetDevice, because Notify builds
 * connection information from the stored name and each proxy receives the stored logger. The
 * static GetProviderMetadata merges provider-level property metadata with the proxy's device
 * property metadata.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Microsoft.SensorServices.Rfid.Client;
using Microsoft.SensorServices.Rfid.Dspi;
using Microsoft.SensorServices.Rfid.Utilities;

namespace TalraLia
{
    public class TalraLiaDeviceProvider : DeviceProvider
    {
        /// <summary>
        /// Set by Init and cleared by Shutdown, so any proxy created after Shutdown receives a null
        /// logger.
        /// </summary>
        ILogger logger;
        /// <summary>
        /// Provider name from Init, placed in every ConnectionInformation that Notify builds.
        /// </summary>
        string _name;
        internal static string ProviderVendor = "SolriLin Inc";
        internal static string ProviderDescription = "BizTalk RFID Provider for SolriLin Zone Manager";

        public override void Init(RfidProviderContext providerContext, string providerName, PropertyProfile providerInitParameters)
        {
            this.logger = providerContext.Logger;
            _name = providerName;
        }

        #region Device Management
        public override PhysicalDeviceProxy GetDevice(ConnectionInformation connectionInformation)
        {
            // Each call creates a new proxy, and nothing here caches or reuses proxies.
            return new TalraLiaDeviceProxy(connectionInformation, logger);
        }

        public override void Shutdown()
        {
            logger = null;
        }
        #endregion

        /// <summary>
        /// Backing delegate for ProviderNotificationEvent; the Synchronized accessors lock the
        /// instance so concurrent add and remove calls do not lose subscribers.
        /// </summary>
        private EventHandler<NotificationEventArgs> providerNotificationHandler;
        public override event EventHandler<NotificationEventArgs> ProviderNotificationEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.providerNotificationHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.providerNotificationHandler -= value;
            }
        }

        public override void SetProviderProperty(EntityProperty property)
        {
            // Every attempt to change a provider property is rejected with InvalidParameter,
            // whatever the property.
            throw new RfidProviderException { ErrorCode = ErrorCode.InvalidParameter.ToString() };
        }

        private EventHandler<DiscoveryEventArgs> discoveryHandler;
        public override event EventHandler<DiscoveryEventArgs> DiscoveryEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.discoveryHandler += value;
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.discoveryHandler -= value;
            }
        }

        public override void StartDiscovery()
        {
            // No scan takes place: discovery always reports a single endpoint, localhost on TCP
            // port 6580, with name and device id both "LocalZoneManager".
            TcpTransportSettings settings = new TcpTransportSettings("localhost", 6580);
            Notify("LocalZoneManager", "LocalZoneManager", settings);
        }

        /// <summary>
        /// Left empty because StartDiscovery completes synchronously and leaves nothing running to
        /// stop.
        /// </summary>
        public override void StopDiscovery()
        {
        }

        public override void TriggerDiscovery()
        {
            // A trigger repeats the same fixed report, so DiscoveryEvent fires again for the same
            // device each time.
            this.StartDiscovery();
        }

        internal void Notify(string name, string deviceId, TransportSettings settings)
        {
            // Copying the delegate to a local means an unsubscribe between the null check and the
            // call cannot cause a NullReferenceException; with no subscribers nothing is built or
            // raised.
            EventHandler<DiscoveryEventArgs> handler = this.discoveryHandler;
            if (handler != null)
            {
                ConnectionInformation connInfo = new ConnectionInformation(_name, settings);
                DeviceInformation dInfo = new DeviceInformation(deviceId, connInfo, null);
                PropertyProfile deviceProps = new PropertyProfile();
                // The display name is stored under the "General"/"Name" key, the same key the
                // provider metadata declares.
                deviceProps[new PropertyKey("General", "Name")] = name;
                DiscoveryEventArgs eventArgs = new DiscoveryEventArgs(dInfo, deviceProps);

                handler(this, eventArgs);
            }
        }

        public static ProviderMetadata GetProviderMetadata()
        {
            ProviderInformation providerInformation = new ProviderInformation(
              "SolriLin Inc.",
              "A provider for SolriLin Zone Manager and Readers",
              Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // These capabilities cover TCP transport, user name and password authentication, and
            // both triggered and ongoing discovery.
            Collection<ProviderCapability> providerCapabilities = new Collection<ProviderCapability>();
            providerCapabilities.Add(ProviderCapability.TcpTransport);
            providerCapabilities.Add(ProviderCapability.UserNamePasswordAuthentication);
            providerCapabilities.Add(ProviderCapability.TriggeredDiscovery);
            providerCapabilities.Add(ProviderCapability.Discovery);

            // An empty vendor entity dictionary is supplied, and the device property metadata
            // comes from the proxy, called with a null argument.
            ProviderMetadata metaData = new ProviderMetadata(
              providerInformation,
              providerCapabilities,
              TalraLiaDeviceProvider.GetProviderPropertyMetadata(),
              new Dictionary<VendorEntityKey, VendorEntityMetadata>(),
              TalraLiaDeviceProxy.GetPropertyMetadataInternal(null));
            return metaData;
        }

        static Dictionary<PropertyKey, RfidProviderPropertyMetadata> GetProviderPropertyMetadata()
        {
            Dictionary<PropertyKey, RfidProviderPropertyMetadata> propertyMetadata = new Dictionary<PropertyKey, RfidProviderPropertyMetadata>();
            // Both entries use identical flag values; their default values are a fixed name string
            // and ProviderDescription.
            propertyMetadata[new PropertyKey("General", "Name")] = new RfidProviderPropertyMetadata(typeof(string), "The official name of the provider", "SolriLin Zone Manager DSPI", true, false, false);
            propertyMetadata[new PropertyKey("General", "Description")] = new RfidProviderPropertyMetadata(typeof(string), "DLP Design DSPI Description", ProviderDescription, true, false, false);
            return propertyMetadata;
        }
    }
}
