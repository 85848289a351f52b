/*
 * Defines a WCF contract for reading and writing device properties. SessionMode.NotAllowed means
 * no state is kept between calls, so every call carries its own device addressing. The operations
 * form three families: calls addressed by model name and SnmpParams, calls addressed by a
 * CommunicationInfo that return Result, and the _ex calls that return PropertyServiceResponse.
 * Each family pairs single-property get and set calls with array versions.
 */
using System;
using System.ServiceModel;

using Windows = System.Collections.Generic;

# region Type definitions

namespace NetAdmin.Agent
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IDevicePropertyService
    {
        [OperationContract]
        Result get_property(String modelName, SnmpParams snmpParams, Property property);
        
        [OperationContract]
        Result[] get_properties(String modelName, SnmpParams snmpParams, Property[] properties);

        [OperationContract]
        Result set_property(String modelName, SnmpParams snmpParams, Property property);

        [OperationContract]
        Result[] set_properties(String modelName, SnmpParams snmpParams, Property[] properties);

        [OperationContract]
        Result get_property_all_protocols_support(CommunicationInfo communicationInfo, Property property);

        [OperationContract]
        Result[] get_properties_all_protocols_support(CommunicationInfo communicationInfo, Property[] properties);

        [OperationContract]
        Result set_property_all_protocols_support(CommunicationInfo communicationInfo, Property property);

        [OperationContract]
        Result[] set_properties_all_protocols_support(CommunicationInfo communicationInfo, Property[] properties);

        [OperationContract]
        PropertyServiceResponse get_property_ex(CommunicationInfo communicationInfo, Property property);

        /// <summary>
        /// Unlike get_properties_all_protocols_support, this batch call returns one
        /// PropertyServiceResponse rather than an array.
        /// </summary>
        [OperationContract]
        PropertyServiceResponse get_properties_ex(CommunicationInfo communicationInfo, Property[] properties);

        [OperationContract]
        PropertyServiceResponse set_property_ex(CommunicationInfo communicationInfo, Property property);

        [OperationContract]
        PropertyServiceResponse set_properties_ex(CommunicationInfo communicationInfo, Property[] properties);

        /// <summary>
        /// Takes only the connection details and returns raw bytes, whose layout the contract does
        /// not define.
        /// </summary>
        [OperationContract]
        Byte[] wake_up(CommunicationInfo communicationInfo);
    }
}

# endregion
