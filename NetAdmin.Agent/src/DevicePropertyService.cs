/*
 * Publishes device property reads and writes as a per-call WCF service. Each instance builds its
 * own implementation from /Agent/DevicePropertyService. There are three families. The first is
 * keyed by model name and SnmpParams and returns Result or Result[]. The second, the
 * all_protocols_support family, takes CommunicationInfo instead. The third, the _ex family,
 * returns one PropertyServiceResponse even for a property array. wake_up takes only
 * CommunicationInfo and returns raw bytes. Nothing is validated or cached here.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ICSharpCode.Core;
using log4net;

namespace NetAdmin.Agent
{
#region Service Implementation

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DevicePropertyService : IDevicePropertyService
    {
        private IDevicePropertyService service;

        /// <summary>
        /// Because the service is per call, this add-in lookup happens on every request. An empty
        /// item list makes the [0] index throw, and only that request fails.
        /// </summary>
        public DevicePropertyService()
        {
            List<IDevicePropertyService> serviceStubs = AddInTree.BuildItems<IDevicePropertyService>(
                "/Agent/DevicePropertyService",
                null);
            service = serviceStubs[0];
         }

        public Result get_property(string modelName, SnmpParams snmpParams, Property property)
        {
            return service.get_property(modelName, snmpParams, property);
        }


        /// <summary>
        /// Returns the Result array produced by the implementation; this layer does not check that
        /// it matches the request array in length or order.
        /// </summary>
        public Result[] get_properties(string modelName, SnmpParams snmpParams, Property[] properties)
        {
            return service.get_properties(modelName, snmpParams, properties);
        }


        public Result set_property(string modelName, SnmpParams snmpParams, Property property)
        {
            return service.set_property(modelName, snmpParams, property);
        }


        public Result[] set_properties(string modelName, SnmpParams snmpParams, Property[] properties)
        {
            return service.set_properties(modelName, snmpParams, properties);
        }


        public Result get_property_all_protocols_support(CommunicationInfo communicationInfo, Property property)
        {
            return service.get_property_all_protocols_support(communicationInfo, property);
        }


        public Result[] get_properties_all_protocols_support(CommunicationInfo communicationInfo, Property[] properties)
        {
            return service.get_properties_all_protocols_support(communicationInfo, properties);
        }

        public Result set_property_all_protocols_support(CommunicationInfo communicationInfo, Property property)
        {
            return service.set_property_all_protocols_support(communicationInfo, property);
        }


        public Result[] set_properties_all_protocols_support(CommunicationInfo communicationInfo, Property[] properties)
        {
            return service.set_properties_all_protocols_support(communicationInfo, properties);
        }


        public PropertyServiceResponse get_property_ex(CommunicationInfo communicationInfo, Property property)
        {
            return service.get_property_ex(communicationInfo, property);
        }


        /// <summary>
        /// Unlike get_properties_all_protocols_support, this returns one PropertyServiceResponse
        /// for the whole property array rather than a Result per property.
        /// </summary>
        public PropertyServiceResponse get_properties_ex(CommunicationInfo communicationInfo, Property[] properties)
        {
            return service.get_properties_ex(communicationInfo, properties);
        }


        public PropertyServiceResponse set_property_ex(CommunicationInfo communicationInfo, Property property)
        {
            return service.set_property_ex(communicationInfo, property);
        }


        public PropertyServiceResponse set_properties_ex(CommunicationInfo communicationInfo, Property[] properties)
        {
            return service.set_properties_ex(communicationInfo, properties);
        }

        /// <summary>
        /// Only the connection details are needed; the returned bytes are forwarded unread.
        /// </summary>
        public byte[] wake_up(CommunicationInfo communicationInfo)
        {
            return service.wake_up(communicationInfo);
        }
    }
    #endregion
}
