/*
 * Restarts network devices and reports whether a device model's firmware is new enough to support
 * a restart. IsRestartSupported reads a minimum firmware version from the model's device
 * controller and compares the given firmware against it, returning false when that data is missing
 * or any exception occurs. RestartDevices handles devices one at a time: it caches the device to
 * get an ID, logs in at manager level, builds a restart controller from the primary connection,
 * then issues the restart. A failing step marks only that device's result as Error and moves on,
 * and RestartDevice runs the same path for a single device.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvevo.Core.Adaptors.Soap;
using log4net;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.Device.Applications.CommonDeviceProperties;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;
using Fenvevo.Device.Controllers.RestartDeviceController;

namespace NetAdmin.Agent.ServiceBase
{
    /**
     * <summary>
     * This class is a service that do restart device
     * </sumamry>
     * */
    public class DeviceRestartService : IDeviceRestartService
    {
        /// <summary>
        /// Shared by every method; all messages go to the logger named "agent.log".
        /// </summary>
        internal ILog log = LogManager.GetLogger("agent.log");

        /**
         * <summary>
         * This method use to check that restart can supported in the specific firmware version.
         * </sumamry>
         * */
        public bool IsRestartSupported(string modelName, string systemFirmware)
        {
            log.Debug("ServiceBase.DeviceRestartService.IsRestartSupported() called... ");
            log.DebugFormat("ServiceBase.DeviceRestartService.IsRestartSupported(): model name: {0}, system firmware: {1}", modelName, systemFirmware);

            try
            {
                // The controller is resolved from the model name alone and is used here only to
                // read a property.
                IDeviceController deviceController = DeviceController.GetController(modelName, null);

                // The vector's first element is taken as the minimum firmware version; a failed
                // cast lands in the catch below and yields false.
                RequestResult result = (RequestResult)deviceController.GetProperty((int)DeviceProperty.VERSION_RESTART_DEV);
                if (result.VectorValue != null && result.VectorValue.Count > 0)
                {
                    string minimumVersion = (string)result.VectorValue[0];
                    log.DebugFormat("ServiceBase.DeviceRestartService.IsRestartSupported(): minimumVersion: {0}", minimumVersion);
                    // SoapParams is created only to use its CheckSystemVersion comparison of
                    // VersionSystem against the minimum, and that result is returned as is.
                    SoapParams soapParams = new SoapParams("10.10.10.10");
                    soapParams.VersionSystem = systemFirmware;
                    return soapParams.CheckSystemVersion(minimumVersion);
                }
                else
                {
                    // A null or empty vector falls through to the final return false.
                    log.Debug("ServiceBase.DeviceRestartService.IsRestartSupported(): result.VectorValue == null || result.VectorValue.Count == 0");
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so the caller sees false.
                log.Error("ServiceBase.DeviceRestartService.IsRestartSupported.Exception.Message: " + ex.Message);
                log.Error("ServiceBase.DeviceRestartService.IsRestartSupported.Exception.StackTrace: " + ex.StackTrace);
            }
            finally
            {
                // The finally block also runs when the try returns early, so this end message is
                // logged on every path.
                log.Debug("ServiceBase.DeviceRestartService.IsRestartSupported() end... ");
                log.DebugFormat("ServiceBase.DeviceRestartService.IsRestartSupported(): model name: {0}, system firmware: {1}", modelName, systemFirmware);
            }
            return false;
        }

        /**
         * <summary>
         * Restart single device. This implementation internally call RestartDevices method.
         * </sumamry>
         * */
        public SessionResult RestartDevice(CommunicationInfo deviceInfo)
        {
            // RestartDevices adds exactly one result per input, so index 0 of the returned array
            // always exists for this one-element array.
            return this.RestartDevices(new CommunicationInfo[] { deviceInfo })[0];
        }

        /**
         * <summary>
         * Restart devices.
         * </sumamry>
         * */
        public SessionResult[] RestartDevices(CommunicationInfo[] devicesInfo)
        {
            log.Debug("ServiceBase.DeviceRestartService.RestartDevices() called...");
            List<SessionResult> result = new List<SessionResult>();
            foreach (CommunicationInfo deviceInfo in devicesInfo)
            {
                // The result is added before any step can fail, so every input device keeps one
                // entry even when continue or the catch skips the rest. On success it is returned
                // as constructed, with no device result added.
                SessionResult thisResult = new SessionResult();
                result.Add(thisResult);

                try
                {
                    log.Debug("ServiceBase.DeviceRestartService.RestartDevices(): Add device to cache");
                    string deviceID = ServiceBaseHelper.AddDeviceToCache(deviceInfo);
                    // A null or empty ID means the device could not be cached, and nothing further
                    // is tried for it.
                    if (string.IsNullOrEmpty(deviceID))
                    {
                        log.Debug("ServiceBase.DeviceRestartService.RestartDevices(): Cannot add device to cache");
                        thisResult.SessionStatus = StatusEnum.Error;
                        thisResult.AddDeviceResult(deviceInfo.IPAddress, "Failed");
                        continue;
                    }

                    ServiceMessageSaver messageSaver = new ServiceMessageSaver();

                    log.Debug("ServiceBase.DeviceRestartService.RestartDevices(): Login to device");
                    List<string> loginResult = GuiCheckLogin.LoginWithoutAuthDialog(messageSaver, deviceID, GuiCheckLogin.LoginLevel.TYPE_MANAGER);
                    // A non-empty list means login failed; each string is recorded under the
                    // device's IP, so one device can carry several reasons.
                    if (loginResult != null && loginResult.Count > 0)
                    {
                        thisResult.SessionStatus = StatusEnum.Error;
                        foreach (string s in loginResult)
                        {
                            log.DebugFormat("ServiceBase.DeviceRestartService.RestartDevices(): Login has failed. Reason; {0}", s);
                            thisResult.AddDeviceResult(deviceInfo.IPAddress, s);
                        }
                        continue;
                    }

                    log.Debug("ServiceBase.DeviceRestartService.RestartDevices(): Get controller.");
                    // The primary connection supplies the model name and adaptor parameters that
                    // select the restart controller.
                    ConnectionInfo datasource = DeviceConnection.Instance.GetPrimaryConnection(deviceID);
                    IRestartDeviceController controller =
                        RestartDeviceController.GetRestartDeviceController(datasource.ModelName, datasource.GetAdaptorParams());
                    if (controller == null)
                    {
                        log.Debug("ServiceBase.DeviceRestartService.RestartDevices(): Get controller failed.");
                        thisResult.SessionStatus = StatusEnum.Error;
                        thisResult.AddDeviceResult(deviceInfo.IPAddress, "Failed");
                        continue;
                    }

                    log.Debug("ServiceBase.DeviceRestartService.RestartDevices(): Call restart device.");
                    // The restart is the last step; an exception from it is caught below and
                    // recorded as "Failed".
                    controller.RestartDevice();
                }
                catch (Exception ex)
                {
                    // Catches a failure from any step above, marks the device as Error and lets
                    // the loop continue with the next device.
                    thisResult.SessionStatus = StatusEnum.Error;
                    thisResult.AddDeviceResult(deviceInfo.IPAddress, "Failed");
                    log.Error("ServiceBase.DeviceRestartService.RestartDevices.Exception.Message: " + ex.Message);
                    log.Error("ServiceBase.DeviceRestartService.RestartDevices.Exception.StackTrace: " + ex.StackTrace);
                }
            }

            log.Debug("ServiceBase.DeviceRestartService.RestartDevices() end...");
            // The array keeps the order of devicesInfo.
            return result.ToArray();
        }
    }
}
