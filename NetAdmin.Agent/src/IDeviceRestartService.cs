/*
 * Defines a stateless WCF contract for restarting devices. IsRestartSupported checks a model and
 * firmware pair, and RestartDevice and RestartDevices restart one device or many.
 */
using System;
using System.ServiceModel;

using Windows = System.Collections.Generic;

#region Type definitions
namespace NetAdmin.Agent
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IDeviceRestartService
    {
        [OperationContract]
        bool IsRestartSupported(string modelName, string systemFirmware);

        [OperationContract]
        SessionResult RestartDevice(CommunicationInfo deviceInfo);

        [OperationContract]
        SessionResult[] RestartDevices(CommunicationInfo[] devicesInfo);
    }
}
#endregion
