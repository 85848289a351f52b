/*
 * Publishes wizard-driven device restart as a per-call WCF service over one static implementation
 * from /Agent/RestartDeviceWizardService. Besides direct single and batch restarts, it offers a
 * session flow. initRestartDevicesSession returns a string that the start, finished, result, log,
 * close, cancel and error methods take back. getErrorDevicesCount takes the same kind of session
 * string under the name sessionID. Every call is forwarded unchanged.
 */
using System.ServiceModel;
using ICSharpCode.Core;


namespace NetAdmin.Agent
{
    #region Service Implementation
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class RestartDeviceWizardService : IRestartDeviceWizardService
    {
        private static IRestartDeviceWizardService service;

        /// <summary>
        /// Executes once per application domain before first use; a failure leaves the type
        /// unusable, with TypeInitializationException on every later request.
        /// </summary>
        static RestartDeviceWizardService()
        {
            service = AddInTree.BuildItems<IRestartDeviceWizardService>(
               "/Agent/RestartDeviceWizardService",
               null)[0];
        }

  
        /// <summary>
        /// Direct batch call with no session, returning one SessionResult array from the
        /// implementation.
        /// </summary>
        public SessionResult[] RestartDevicesCustom(CommunicationInfo[] devicesInfo, bool restartDevice)
        {
            return service.RestartDevicesCustom(devicesInfo, restartDevice);
        }


        public SessionResult RestartDeviceCustom(CommunicationInfo devicesInfo, bool restartDevice)
        {
            return service.RestartDeviceCustom(devicesInfo, restartDevice);
        }


        public bool IsRestartSupported(string modelName, string systemFirmware)
        {
            return service.IsRestartSupported(modelName, systemFirmware);
        }
        /// <summary>
        /// The device list and both flags go through as given; the returned string is the key for
        /// the session methods below.
        /// </summary>
        public string initRestartDevicesSession(CommunicationInfo[] devicesInfo, bool restartDevice, bool logNotAuthDevices)
        {
            return service.initRestartDevicesSession(devicesInfo, restartDevice, logNotAuthDevices);
        }

        public void startRestartDevices(string rstSessionID)
        {
            service.startRestartDevices(rstSessionID);
        }

        public bool isRestartDevicesFinished(string rstSessionID)
        {
            return service.isRestartDevicesFinished(rstSessionID);
        }

        public SessionResult[] getRestartDevicesResult(string rstSessionID)
        {
            return service.getRestartDevicesResult(rstSessionID);
        }

        public byte[] getDeviceRestartLog(string rstSessionID)
        {
            return service.getDeviceRestartLog(rstSessionID);
        }

        public void closeRestartDevices(string rstSessionID)
        {
            service.closeRestartDevices(rstSessionID);
        }

        public void cancelRestartDevices(string rstSessionID)
        {
            service.cancelRestartDevices(rstSessionID);
        }

        /// <summary>
        /// A cheap check to make before getFailedAuthDevices, whose summary refers to this method.
        /// </summary>
        public bool isError(string rstSessionID)
        {
            return service.isError(rstSessionID);
        }

        /// <summary>
        /// Gets devices that device restart encountered authentication error on.
        /// Use 'isError' function to check is there is any authentication error.
        /// </summary>
        public CommunicationInfo[] getFailedAuthDevices(string rstSessionID)
        {
            return service.getFailedAuthDevices(rstSessionID);
        }

        /// <summary>
        /// Takes the session string like the other session methods; only the parameter name
        /// differs.
        /// </summary>
        public int getErrorDevicesCount(string sessionID)
        {
            return service.getErrorDevicesCount(sessionID);
        }
    }
    #endregion // End Service Implementation
}
