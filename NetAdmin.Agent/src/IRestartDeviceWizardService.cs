/*
 * Defines the WCF contract behind a restart wizard, which offers two ways to restart devices. The
 * Custom calls do the work in one call and return SessionResult values. The session calls split
 * the work into steps: initRestartDevicesSession returns an ID string, and the start, finished,
 * result, log, error, cancel and close calls take that ID. Only session creation accepts the
 * logNotAuthDevices flag.
 */
using System;
using System.ServiceModel;


namespace NetAdmin.Agent
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IRestartDeviceWizardService
    {
        [OperationContract]
        bool IsRestartSupported(string modelName, string systemFirmware);

        [OperationContract]
        SessionResult[] RestartDevicesCustom(CommunicationInfo[] devicesInfo, bool restartDevice);

        [OperationContract]
        SessionResult RestartDeviceCustom(CommunicationInfo devicesInfo, bool restartDevice);

        [OperationContract]
        string initRestartDevicesSession(CommunicationInfo[] devicesInfo, bool restartDevice, bool logNotAuthDevices);

        [OperationContract]
        void startRestartDevices(string rstSessionID);

        [OperationContract]
        bool isRestartDevicesFinished(string rstSessionID);

        [OperationContract]
        SessionResult[] getRestartDevicesResult(string rstSessionID);

        [OperationContract]
        Byte[] getDeviceRestartLog(string rstSessionID);

        [OperationContract]
        void closeRestartDevices(string rstSessionID);

        [OperationContract]
        void cancelRestartDevices(string rstSessionID);
        
        [OperationContract]
        bool isError(string rstSessionID);

        /// <summary>
        /// Returns CommunicationInfo entries, the same type initRestartDevicesSession takes, so the
        /// result can be passed to a new session.
        /// </summary>
        [OperationContract]
        CommunicationInfo[] getFailedAuthDevices(string rstSessionID);

        /// <summary>
        /// Returns a count of devices that had errors, while isError returns only a yes-or-no
        /// answer for the session.
        /// </summary>
        [OperationContract]
        int getErrorDevicesCount(string sessionID);
    }
}
