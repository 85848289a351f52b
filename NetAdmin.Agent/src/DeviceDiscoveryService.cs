/*
 * Publishes device discovery as a per-call WCF service over one static implementation, taken from
 * /Agent/DeviceDiscoveryService and shared by all requests. The two start methods return a string.
 * stop_device_discovery, is_discovery_active and collect_discovery_data are keyed by a networkId
 * string. identify_device works on a single device directly. Every call is forwarded unchanged.
 */
using System.ServiceModel;
using ICSharpCode.Core;
using log4net;

using System.Net.Sockets;

using System.Net.NetworkInformation;

namespace NetAdmin.Agent
{
#region Service Implementation

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceDiscoveryService : IDeviceDiscoveryService
    {
        // Create a singleton instance of the service implementation
        // so that all service calls are handled by the same instance.
        private static IDeviceDiscoveryService service;
		
        // Initialize a singleton instance at the first call
        static DeviceDiscoveryService()
        {
            // Executes once per application domain; if it throws, the type stays unusable and each
            // later request fails with TypeInitializationException.
            service = AddInTree.BuildItems<IDeviceDiscoveryService>(
                "/Agent/DeviceDiscoveryService",
                null)[0];
         }

        public string start_device_discovery(SnmpDiscoveryInfo snmpDiscoveryInfo)
        {
            return service.start_device_discovery(snmpDiscoveryInfo);
        }

        /// <summary>
        /// Same as start_device_discovery, but it also forwards a property list; a null list is
        /// passed through as is.
        /// </summary>
        public string start_device_discovery_Advanced(SnmpDiscoveryInfo snmpDiscoveryInfo, Property[] properties)
        {
            return service.start_device_discovery_Advanced(snmpDiscoveryInfo, properties);
        }

        /// <summary>
        /// Needs no discovery run or network ID; the result for the one device comes straight back
        /// from the implementation.
        /// </summary>
        public DiscoveryData identify_device(CommunicationInfo communicationInfo)
        {
            return service.identify_device(communicationInfo);
        }

        public void stop_device_discovery(string networkId)
        {
            service.stop_device_discovery(networkId);
        }
		
        public bool is_discovery_active(string networkId)
        {
            return service.is_discovery_active(networkId);
        }
		
        public DiscoveryData[] collect_discovery_data(string networkId)
        {
            return service.collect_discovery_data(networkId);
        }

    }
#endregion
}
