/*
 * Publishes device restart as a per-call WCF service. Each instance builds its own implementation
 * from /Agent/DeviceRestartService. The single and batch restart calls and the support check are
 * forwarded unchanged.
 */
using System.Collections.Generic;
using System.ServiceModel;
using ICSharpCode.Core;
using log4net;

namespace NetAdmin.Agent
{
#region Service Implementation

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceRestartService : IDeviceRestartService
    {
        private IDeviceRestartService service;

        /// <summary>
        /// This lookup repeats for every request; only the first built item is used, and an empty
        /// list makes the index throw.
        /// </summary>
        public DeviceRestartService()
        {
            List<IDeviceRestartService> serviceStubs = AddInTree.BuildItems<IDeviceRestartService>(
                "/Agent/DeviceRestartService",
                null);
            this.service = serviceStubs[0];
         }

        public bool IsRestartSupported(string modelName, string systemFirmware)
        {
            return service.IsRestartSupported(modelName, systemFirmware);
        }
        public SessionResult RestartDevice(CommunicationInfo deviceInfo)
        {
            return service.RestartDevice(deviceInfo);
        }

        /// <summary>
        /// Returns whatever array the implementation produces; no per-device pairing with the input
        /// is checked here.
        /// </summary>
        public SessionResult[] RestartDevices(CommunicationInfo[] devicesInfo)
        {
            return service.RestartDevices(devicesInfo);
        }
    }

#endregion // End Service Implementation
}
