/*
 * Publishes device registration as a per-call WCF service over one static implementation from
 * /Agent/DeviceRegistrationService. init_operation_session returns a string that register_device
 * and the finished, result, log and close methods take back as operationSessionID. Every call is
 * forwarded unchanged. OperationResultDevReg is a serializable success flag with message text.
 */
using System.ServiceModel;
using ICSharpCode.Core;
using System.Runtime.Serialization;
using log4net;

namespace NetAdmin.Agent
{
#region Service Implementation

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceRegistrationService : IDeviceRegistrationService
    {
        // Create a singleton instance of the service implementation
        // so that all service calls are handled by the same instance.
        private static IDeviceRegistrationService service;

        // Initialize a singleton instance at the first call
        static DeviceRegistrationService()
        {
            // Executes once per application domain; if it throws, each later use of the type fails
            // with TypeInitializationException.
            service = AddInTree.BuildItems<IDeviceRegistrationService>(
                "/Agent/DeviceRegistrationService",
                null)[0];
        }

        public DeviceRegistrationService()
        {
        }

        public string init_operation_session(CommunicationInfo[] commInfoList)
        {
            return service.init_operation_session(commInfoList);
        }

        /// <summary>
        /// All nine string arguments are forwarded positionally. Because they share one type, a
        /// swapped pair would still compile, so keep this order matched to the interface.
        /// </summary>
        public void register_device(string operationSessionID, string registrationBy, string url, string proxyUsername, string proxyPassword, string accessCode, string username, string password, string description)
        {
            service.register_device(operationSessionID, registrationBy, url, proxyUsername, proxyPassword, accessCode, username, password, description);
        }

        public bool is_operation_finished(string operationSessionID)
        {
            return service.is_operation_finished(operationSessionID);
        }

        public OperationResult get_operation_result(string operationSessionID)
        {
            return service.get_operation_result(operationSessionID);
        }

        public byte[] get_operation_log(string operationSessionID)
        {
            return service.get_operation_log(operationSessionID);
        }

        public void close_operation(string operationSessionID)
        {
            service.close_operation(operationSessionID);
        }
    }
#endregion

#region Data Contracts
    /// <summary>
    /// Represents the result of a device registration.
    /// </summary>
    [DataContract]
    public class OperationResultDevReg
    {
        /// <summary>
        /// This default applies only when the object is built with new. DataContractSerializer does
        /// not run field initializers, so a deserialized instance gets its value from the message
        /// through the setter.
        /// </summary>
        private bool isSuccessful = true;
        /// <summary>
        /// An empty string, not null, for objects built with new. A deserialized instance without a
        /// Message member keeps null instead.
        /// </summary>
        private string message = "";

        /// <summary>
        /// Bool state of registration
        /// </summary>
        [DataMember]
        public bool IsSuccessful
        {
            get { return this.isSuccessful; }
            set { this.isSuccessful = value; }
        }

        /// <summary>
        /// Message of registration
        /// </summary>
        [DataMember]
        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }
    }
#endregion // End Data Contracts

}
