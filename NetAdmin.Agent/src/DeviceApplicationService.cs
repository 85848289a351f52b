/*
 * Publishes device application management as a per-call WCF service. Unlike the per-instance
 * facades, it holds one static implementation taken from /Agent/DeviceApplicationService, which
 * every request shares. The string returned by init_operation_session is the only link between
 * later calls. It is handed untouched to the install, activate, deactivate, uninstall, polling,
 * result, log and close methods. No call order is checked here, so any sequencing rules live in
 * the implementation.
 */
using System.ServiceModel;
using ICSharpCode.Core;
using log4net;

namespace NetAdmin.Agent
{
#region Service Implementation

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceApplicationService : IDeviceApplicationService
    {
        // Create a singleton instance of the service implementation
        // so that all service calls are handled by the same instance.
        private static IDeviceApplicationService service;

        // Initialize a singleton instance at the first call
        static DeviceApplicationService()
        {
            // Runs once per application domain, before the type is first used. If the lookup
            // throws, .NET wraps the error in TypeInitializationException, and every later use of
            // this class fails the same way until the process restarts.
            service = AddInTree.BuildItems<IDeviceApplicationService>(
                "/Agent/DeviceApplicationService",
                null)[0];
        }

        /// <summary>
        /// Nothing is set up per instance. Concurrent requests get separate instances that all call
        /// the one static implementation, so that object sees parallel calls.
        /// </summary>
        public DeviceApplicationService()
        {
        }

        public GetApplicationsResult get_applications_from_device(CommunicationInfo commInfo)
        {
            return service.get_applications_from_device(commInfo);
        }

        public PackageInfo get_installation_package_info(byte[] instPackageFile)
        {
            return service.get_installation_package_info(instPackageFile);
        }

        /// <summary>
        /// Both the device list and the IPPS settings pass through unchecked. The returned string
        /// is the session key that the other operation methods expect.
        /// </summary>
        public string init_operation_session(CommunicationInfo[] commInfoList, IPPSInfo ippsInfo)
        {
            return service.init_operation_session(commInfoList, ippsInfo);
        }

        public void install_application(string operationSessionID, byte[] instPackageFile)
        {
            service.install_application(operationSessionID, instPackageFile);
        }

        public void install_activate_application(string operationSessionID, byte[] instPackageFile, ActivationInfo[] activationInfo)
        {
            service.install_activate_application(operationSessionID, instPackageFile, activationInfo);
        }

        public void activate_application(string operationSessionID, string applicationID, ActivationInfo[] activationInfo)
        {
            service.activate_application(operationSessionID, applicationID, activationInfo);
        }
        
        public void uninstall_application(string operationSessionID, string applicationID)
        {
            service.uninstall_application(operationSessionID, applicationID);
        }

        /// <summary>
        /// Nothing here waits. Completion state is whatever the implementation reports at the
        /// moment of the call, and the result and log getters likewise return its current state.
        /// </summary>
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

        public void deactivate_application(string operationSessionID, string applicationID, ActivationInfo[] activationInfo)
        {
            service.deactivate_application(operationSessionID, applicationID, activationInfo);
        }
    }
#endregion
}
