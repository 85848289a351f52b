/*
 * Runs restart jobs for groups of devices in the background and lets a caller poll their progress
 * by session id. A caller first calls initRestartDevicesSession to get an id, then
 * startRestartDevices, which queues startRestart on the thread pool. The worker restarts each
 * device through RestartDevicesCustom, builds a CSV-style log and a list of devices that failed
 * authentication, then marks the session finished. A delayed SessionKiller removes the session 300
 * seconds later unless closeRestartDevices removes it sooner. The query methods read the sessions
 * dictionary held by the instance and return null, false or 0 for an unknown id.
 */
using System;

using Fenvevo.Core.Adaptors.Soap;
using Fenvevo.Device.Applications.CommonDeviceProperties;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.Device.Controllers.RestartDeviceController;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;
using log4net;
using System.Collections;
using System.Collections.Generic;
using System.Text;

using System.ServiceModel;
using System.Threading;

namespace NetAdmin.Agent.ServiceBase
{
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.PerCall)]
    public class RestartDeviceWizardService : IRestartDeviceWizardService
    {
        public const string MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT = "MESSAGE_SAVER_MESSAGE_RECEIVED_EVENT";
        public const string AUTH_USER_UPDATED_EVENT_NAME = "AUTH_USER_UPDATED_EVENT_NAME";
        public const string CANNOT_READ_USERS_PASSWORD_EVENT = "CANNOT_READ_USERS_PASSWORD_EVENT";
        /// <summary>
        /// In seconds: SessionKiller waits TimeSpan(0, 0, 300), five minutes, after a session
        /// finishes before removing it.
        /// </summary>
        private const int SESSION_LIVE_TIME_AFTER_FINISH = 300;
        internal static log4net.ILog logAgent = log4net.LogManager.GetLogger("agent.log");
        /// <summary>
        /// Maps a session id to its state. Only the constructor, initRestartDevicesSession and
        /// KillSession change this map.
        /// </summary>
        private Dictionary<String, SessionInfo> sessions;
        internal log4net.ILog log = log4net.LogManager.GetLogger("agent_multiset.log");
        /// <summary>
        /// Guards id generation and insertion in initRestartDevicesSession.
        /// </summary>
        private readonly Object initSessionLocker = new Object();
        /// <summary>
        /// Guards the Started check in startRestartDevices and the Canceled flag in
        /// cancelRestartDevices.
        /// </summary>
        private readonly Object startSessionLocker = new Object();
        private bool isQueued;
        private string instanceGuid;

        /// <summary>
        /// State of one restart job. The caller's input is set at init, the worker writes the
        /// results, the log and the failed-auth list, and the query methods read them.
        /// </summary>
        private class SessionInfo
        {
            private CommunicationInfo[] commInfoList;
            private bool isRestartDevice;
            private byte[] templateFile;
            private IDeviceController controller;
            private bool started;
            private bool finished;
            private bool wasError;
            private string restartLog = string.Empty;
            private string sessionID = string.Empty;
            private string operationLog = string.Empty;
            private bool skipToLogNotAuthDevices = true;

            public SessionInfo()
            {
                this.Canceled = false;
            }

            public byte[] TemplateFile
            {
                set { templateFile = value; }
                get { return templateFile; }
            }

            public CommunicationInfo[] CommInfoList
            {
                set { commInfoList = value; }
                get { return commInfoList; }
            }

            public IDeviceController DeviceController
            {
                set { controller = value; }
                get { return controller; }
            }

            public bool Started
            {
                set { started = value; }
                get { return started; }
            }

            public bool Finished
            {
                set { finished = value; }
                get { return finished; }
            }

            public string RestartLog
            {
                set { restartLog = value; }
                get { return restartLog; }
            }

            public bool WasError
            {
                // The value is ORed in, so once WasError becomes true it stays true; assigning
                // false has no effect.
                set { wasError |= value; }
                get { return wasError; }
            }

            public string SessionID
            {
                set { sessionID = value; }
                get { return sessionID; }
            }

            public bool RestartDevice
            {
                set { this.isRestartDevice = value; }
                get { return isRestartDevice; }
            }

            public bool Canceled { get; set; }

            public List<CommunicationInfo> failedCommDevices
            {
                get { return _failedCommDevices; }
                set { _failedCommDevices = value; }
            }

            private SessionResult[] _sessionResult;

            public SessionResult[] sessionResult
            {
                get { return _sessionResult; }
                set { _sessionResult = value; }
            }

            private int errorDevicesCount;

            public int ErrorDevicesCount
            {
                get { return errorDevicesCount; }
                set { errorDevicesCount = value; }
            }

            public bool SkipToLogNotAuthDevices
            {
                get { return skipToLogNotAuthDevices; }
                set { skipToLogNotAuthDevices = value; }
            }

            private List<CommunicationInfo> _failedCommDevices;
        }

        /// <summary>
        /// Creates a session for the given devices and returns its id, the current
        /// DateTime.Now.Ticks as a string. The job does not start until startRestartDevices is
        /// called with this id.
        /// </summary>
        public String initRestartDevicesSession(CommunicationInfo[] devicesInfo, bool restartDevice, bool skipToLogNotAuthDevices)
        {
            log.Debug("ServiceBase.RestartDeviceWizardService.initRestartDevicesSession called.");
            String result = String.Empty;
            lock (initSessionLocker)
            {
                
                result = DateTime.Now.Ticks.ToString();
                
                // Ticks count 100 ns units, so two calls close together can produce the same
                // value. Sleeping 50 ms moves Ticks on by about 500,000, which gives a new key;
                // the loop repeats until the key is unused.
                while (sessions.ContainsKey(result))
                {
                    log.Debug("ServiceBase.RestartDeviceWizardService.initRestartDevicesSession regenerate key.");
                    Thread.Sleep(50);
                    result = DateTime.Now.Ticks.ToString();
                }

                SessionInfo sessionInfo = new SessionInfo();
                sessionInfo.SessionID = result;
                sessionInfo.CommInfoList = devicesInfo;
                sessionInfo.RestartDevice = restartDevice;
                sessionInfo.SkipToLogNotAuthDevices = skipToLogNotAuthDevices;
                // The loop above has already made the key unique under this lock, so this branch
                // only logs.
                if (sessions.ContainsKey(result))
                {
                    log.Debug("ServiceBase.RestartDeviceWizardService.initRestartDevicesSession Duplicate key!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!!.");
                    
                }
                sessions.Add(result, sessionInfo);
                log.DebugFormat("ServiceBase.RestartDeviceWizardService.initRestartDevicesSession Sessions.Count: {0} ", sessions.Count);

            }
            log.Debug("ServiceBase.RestartDeviceWizardService.initRestartDevicesSession End. result: " + result);
            return result;
        }

        /// <summary>
        /// Queues the job for an existing session at most once. A null, empty or unknown id returns
        /// without doing anything; unknown ids are logged.
        /// </summary>
        public void startRestartDevices(String rstSessionID)
        {
            log.DebugFormat("ServiceBase.RestartDeviceWizardService.startRestartDevices called. session: \"{0}\"", rstSessionID);
            lock (startSessionLocker)
            {
                if (String.IsNullOrEmpty(rstSessionID))
                {
                    return;
                }

                if (!sessions.ContainsKey(rstSessionID))
                {
                    log.Error("ServiceBase.RestartDeviceWizardService.startRestartDevices not exist session: " + rstSessionID);
                    return;
                }

                SessionInfo session = sessions[rstSessionID];

                if (session.Started)
                {
                    return;
                }

                // Started is set under the lock before the work is queued, so a second start call
                // for the same session returns at the check above.
                session.Started = true;
                ThreadPool.QueueUserWorkItem(new WaitCallback(startRestart), session);
            }
        }

        /// <summary>
        /// Thread-pool body for one session. Holding the session's own lock, it checks Canceled,
        /// restarts every device, then builds the log.
        /// </summary>
        private void startRestart(object session)
        {
            SessionInfo sessionInfo = session as SessionInfo;

            if (sessionInfo == null)
            {
                return;
            }

            try
            {
                lock (sessionInfo)
                {
                    // A cancel is only seen if it arrives before the worker takes this lock. Once
                    // RestartDevicesCustom is running, the whole device list is processed.
                    if (sessionInfo.Canceled)
                    {
                        log.Debug("ServiceBase.RestartDeviceWizardService.startRestart canceled. session: " + sessionInfo.SessionID);
                        return;
                    }

                    sessionInfo.sessionResult = this.RestartDevicesCustom(sessionInfo.CommInfoList, sessionInfo.RestartDevice);

                    log.Debug("ServiceBase.RestartDeviceWizardService.startRestart called. session: " + sessionInfo.SessionID);

                    // Needs sessionResult, which was set just above, because the log is built from
                    // it.
                    AddRestartDevicesToLog(sessionInfo.SessionID);
                }
            }
            catch (Exception exception)
            {
                log.Debug("ServiceBase.RestartDeviceWizardService.startRestart.Exception.Message: " + exception.Message);
                log.Debug("ServiceBase.RestartDeviceWizardService.startRestart.StackTrace: " + exception.StackTrace);
                sessionInfo.WasError = true;
            }
            finally
            {
                sessionInfo.Finished = true;
                ThreadPool.QueueUserWorkItem(new WaitCallback(SessionKiller), sessionInfo.SessionID);
            }
        }

        /// <summary>
        /// Holds a pool thread for SESSION_LIVE_TIME_AFTER_FINISH seconds, so results can be polled
        /// in that window, then removes the session.
        /// </summary>
        void SessionKiller(Object sessionID)
        {
            try
            {
                log.DebugFormat("ServiceBase.RestartDeviceWizardService.SessionKiller.Called. ID = {0}", sessionID);
                String s = sessionID as String;
                Thread.Sleep((new TimeSpan(0, 0, SESSION_LIVE_TIME_AFTER_FINISH)));
                log.DebugFormat("ServiceBase.RestartDeviceWizardService.SessionKiller.Going to kill. ID = {0}", sessionID);
                KillSession(s);

            }
            catch (Exception ex)
            {
                log.Error("ServiceBase.RestartDeviceWizardService.SessionKiller.Exception: " + ex);
            }
        }

        /// <summary>
        /// Removes the entry if present. A null, empty or unknown id does nothing, so calling it
        /// again after closeRestartDevices is harmless.
        /// </summary>
        private void KillSession(string rstSessionID)
        {
            if (String.IsNullOrEmpty(rstSessionID))
            {
                return;
            }

            if (!sessions.ContainsKey(rstSessionID))
            {
                return;
            }

            sessions.Remove(rstSessionID);
        }

        /// <summary>
        /// A null id throws ArgumentNullException and an unknown id throws KeyNotFoundException;
        /// both are caught and return true, so a poller also sees a removed session as finished.
        /// </summary>
        public bool isRestartDevicesFinished(String rstSessionID)
        {
            try
            {
                return sessions[rstSessionID].Finished;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public SessionResult[] getRestartDevicesResult(string rstSessionID)
        {
            log.Debug("ServiceBase.RestartDeviceWizardService.getRestartDevicesResult called. session: " + rstSessionID);
            if (String.IsNullOrEmpty(rstSessionID))
            {
                return null;
            }

            if (!sessions.ContainsKey(rstSessionID))
            {
                log.Error("ServiceBase.RestartDeviceWizardService.getRestartDevicesResult not exist session: " + rstSessionID);
                return null;
            }

            // Null until the worker has stored the per-device results.
            return sessions[rstSessionID].sessionResult;
        }

        /// <summary>
        /// Returns the CSV log as UTF-8 bytes. RestartLog starts as an empty string, so before the
        /// worker writes to it the result is an empty array, not null.
        /// </summary>
        public byte[] getDeviceRestartLog(String rstSessionID)
        {

            if (String.IsNullOrEmpty(rstSessionID))
            {
                return null;
            }

            if (!sessions.ContainsKey(rstSessionID))
            {
                log.Error("ServiceBase.RestartDeviceWizardService.getDeviceRestartLog not exist session: " + rstSessionID);
                return null;
            }

            SessionInfo session = sessions[rstSessionID];

            if (session.RestartLog != null)
            {
                return Encoding.UTF8.GetBytes(session.RestartLog);
            }
            return null;

        }

        /// <summary>
        /// Devices left out of the log because their failure was an authentication error. Null
        /// unless AddRestartDevicesToLog found at least one such device.
        /// </summary>
        public CommunicationInfo[] getFailedAuthDevices(String rstSessionID)
        {
            if (String.IsNullOrEmpty(rstSessionID))
            {
                return null;
            }

            if (!sessions.ContainsKey(rstSessionID))
            {
                log.Error("ServiceBase.RestartDeviceWizardService.getFailedAuthDevices not exist session: " + rstSessionID);
                return null;
            }

            SessionInfo session = sessions[rstSessionID];

            if (session.failedCommDevices != null)
            {
                return session.failedCommDevices.ToArray();
            }
            return null;
        }

        /// <summary>
        /// Removes the session at once; the later SessionKiller then finds no entry and does
        /// nothing.
        /// </summary>
        public void closeRestartDevices(String rstSessionID)
        {
            KillSession(rstSessionID);
        }

        /// <summary>
        /// Only sets a flag, which startRestart reads once before it begins; it does not stop a job
        /// that is already running.
        /// </summary>
        public void cancelRestartDevices(string rstSessionID)
        {

            log.Debug("ServiceBase.RestartDeviceWizardService.cancelRestartDevices called. session: " + rstSessionID);
            lock (startSessionLocker)
            {

                if (string.IsNullOrEmpty(rstSessionID))
                {
                    return;
                }

                if (!sessions.ContainsKey(rstSessionID))
                {
                    log.Error("ServiceBase.RestartDeviceWizardService.cancelRestartDevices not exist session: " + rstSessionID);
                    return;
                }

                sessions[rstSessionID].Canceled = true;
            }
        }

        public bool isError(String rstSessionID)
        {
            log.Debug("ServiceBase.RestartDeviceWizardService.isError called. session: " + rstSessionID);
            if (String.IsNullOrEmpty(rstSessionID))
            {
                return false;
            }

            if (!sessions.ContainsKey(rstSessionID))
            {
                log.Error("ServiceBase.RestartDeviceWizardService.isError not exist session: " + rstSessionID);
                return false;
            }

            return sessions[rstSessionID].WasError;
        }

        /// <summary>
        /// Reads the model's VERSION_RESTART_DEV property, whose first vector element is the
        /// minimum system version, and compares systemFirmware against it.
        /// </summary>
        public bool IsRestartSupported(string modelName, string systemFirmware)
        {
            log.Debug("ServiceBase.RestartDeviceWizardService.IsRestartSupported() called... ");
            log.DebugFormat("ServiceBase.RestartDeviceWizardService.IsRestartSupported(): model name: {0}, system firmware: {1}", modelName, systemFirmware);

            try
            {

                RequestResult result = (RequestResult)DeviceController.GetController(modelName, null).GetProperty((int)DeviceProperty.VERSION_RESTART_DEV);
                if (result.VectorValue != null && result.VectorValue.Count > 0)
                {
                    string minimumVersion = (string)result.VectorValue[0];

                    log.DebugFormat("ServiceBase.RestartDeviceWizardService.IsRestartSupported(): minimumVersion: {0}", minimumVersion);

                    // SoapParams is built with a fixed address and used here only for its
                    // CheckSystemVersion comparison against systemFirmware.
                    var soapParams = new SoapParams("10.10.10.10");
                    soapParams.VersionSystem = systemFirmware;
                    return soapParams.CheckSystemVersion(minimumVersion);

                }
                log.Debug("ServiceBase.RestartDeviceWizardService.IsRestartSupported(): result.VectorValue == null || result.VectorValue.Count == 0");

            }
            catch (Exception exp)
            {
                log.Error("ServiceBase.RestartDeviceWizardService.IsRestartSupported.Exception.Message: " + exp.Message);
                log.Error("ServiceBase.RestartDeviceWizardService.IsRestartSupported.Exception.StackTrace: " + exp.StackTrace);
            }
            finally
            {
                log.Debug("ServiceBase.RestartDeviceWizardService.IsRestartSupported() end... ");
                log.DebugFormat("ServiceBase.RestartDeviceWizardService.IsRestartSupported(): model name: {0}, system firmware: {1}", modelName, systemFirmware);
            }

            // Reached when the property has no values or any step throws, so an unknown model or a
            // bad version string gives false.
            return false;
        }

        /// <summary>
        /// Turns the session's results into one log line per input device and collects devices with
        /// authentication failures.
        /// </summary>
        private void AddRestartDevicesToLog(string sessionID)
        {
            if (!sessions.ContainsKey(sessionID))
            {
                log.Error("ServiceBase.RestartDeviceWizardService.AddRestartDevicesToLog not exist session: " + sessionID);
                return;
            }
            SessionInfo session = sessions[sessionID];

            Dictionary<string, string> failedDevices = new Dictionary<string, string>();

            SessionResult[] sessionResult = session.sessionResult;
            bool skipToLogNotAuthDevices = session.SkipToLogNotAuthDevices;

            // Builds a map from device key (the IP passed to AddDeviceResult) to message for every
            // non-success result. If the same key appears more than once, the last entry read
            // wins.
            foreach (var item in sessionResult)
            {
                if (item.SessionStatus.Equals(StatusEnum.Success))
                {
                    continue;
                }
                foreach (DictionaryEntry de in item.DeviceResults)
                {
                    failedDevices[de.Key.ToString()] = de.Value.ToString();
                }
            }

            string msg = "";
            string titleKey = "Restart Devices";
            string result = "";
            string model = "";
            string ip = "";
            string hostname = "";
            List<CommunicationInfo> failedCommDevices = new List<CommunicationInfo>();
            // Devices are matched to results by IP, not by position, so two devices with the same
            // IP get the same message.
            foreach (CommunicationInfo cur in session.CommInfoList)
            {
                msg = string.Empty;
                titleKey = "Restart Devices";
                result = "";
                model = cur.AdditionalParams.BaseModelName;
                ip = cur.IPAddress;
                hostname = cur.HostName;

                if (failedDevices == null || failedDevices.Count == 0)
                {
                    msg = "";
                    result = LocalizeManager.GetLocalized("hypas_result_success");
                    // Each line holds six quoted, comma-separated fields: model, IP, host name,
                    // title, result text and message. The success form keeps a space inside the
                    // last quotes.
                    session.RestartLog += String.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5} \"", model, ip, hostname, titleKey, result, msg);
                    session.RestartLog += Environment.NewLine;
                }
                else
                {
                    // A device missing from the failure map is logged as a success.
                    if (!failedDevices.TryGetValue(ip, out msg))
                    {
                        result = LocalizeManager.GetLocalized("hypas_result_success");

                        msg = "";
                        session.RestartLog += String.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5} \"", model, ip, hostname, titleKey, result, msg);
                        session.RestartLog += Environment.NewLine;
                    }
                    else
                    {
                        // The match is case-insensitive. Example: with the flag on, device A
                        // succeeds and device B reports authenticationError. A gets a success
                        // line, B is not logged but goes into failedCommDevices, WasError becomes
                        // true and ErrorDevicesCount stays 0.
                        if (skipToLogNotAuthDevices && "authenticationError".ToLower().Equals(msg.ToLower()))
                        {
                            failedCommDevices.Add(cur);
                        }
                        else
                        {
                            result = LocalizeManager.GetLocalized("hypas_result_failed");
                            // A non-empty message is treated as a localization key; an empty one
                            // stays empty.
                            msg = msg.Equals(string.Empty) ? "" : LocalizeManager.GetLocalized(msg);
                            session.RestartLog += String.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\"", model, ip, hostname, titleKey, result, msg);
                            session.ErrorDevicesCount++;
                            session.RestartLog += Environment.NewLine;
                        }
                    }
                }
            }

            if (failedCommDevices != null && failedCommDevices.Count > 0)
            {
                // The job is flagged as an error when at least one device failed authentication,
                // even if no failure line was written.
                session.failedCommDevices = failedCommDevices;
                session.WasError = true;
            }
        }

        /// <summary>
        /// Maps DBNull to null and returns any other value as it is.
        /// </summary>
        private static Object CorrectNull(Object obj)
        {
            if (obj is DBNull) return null;
            return obj;
        }

        #region IRestartDeviceWizardService methods

        /// <summary>
        /// Returns 0 for an unknown id. A null id throws from ContainsKey.
        /// </summary>
        public int getErrorDevicesCount(String sessionID)
        {
            if (!sessions.ContainsKey(sessionID))
            {
                log.Error("ServiceBase.RestartDeviceWizardService.getErrorDevicesCount() not exist session: " + sessionID);
                return 0;
            }
            return sessions[sessionID].ErrorDevicesCount;
        }

        #endregion

        #region RestartDeviceWizardServiceAPI methods

        /// <summary>
        /// Restarts each device in turn and returns one SessionResult per input device, in input
        /// order. Each device's failure is recorded in its own result and does not stop the loop.
        /// </summary>
        public SessionResult[] RestartDevicesCustom(CommunicationInfo[] devicesInfo, bool restartDevice)
        {
            log.Debug("ServiceBase.RestartDeviceWizardService.RestartDevicesCustom...");
            List<SessionResult> sessionResults = new List<SessionResult>();
            foreach (CommunicationInfo devInfo in devicesInfo)
            {
                var currentSessionResult = new SessionResult();
                // The result is added before any work, so a device that fails at any step still
                // has its place in the returned array.
                sessionResults.Add(currentSessionResult);
                try
                {
                    log.Debug("ServiceBase.RestartDeviceWizardService.RestartDevicesCustom: Add device to cache");
                    String deviceID = ServiceBaseHelper.AddDeviceToCache(devInfo);

                    if (String.IsNullOrEmpty(deviceID))
                    {
                        currentSessionResult.SessionStatus = StatusEnum.Error;
                        currentSessionResult.AddDeviceResult(devInfo.IPAddress, "Device Status Error (Not connected)");

                        log.Error("ServiceBase.RestartDeviceWizardService.RestartDevicesCustom: AddDeviceToCache: Device Status Error (Not connected)");
                        continue;
                    }

                    // ServiceMessageSaver is an implementation of IProgressSender
                    var msgSaver = new ServiceMessageSaver();

                    log.Debug("ServiceBase.RestartDeviceWizardService.RestartDevicesCustom: Login to device");
                    // A non-empty list holds the reasons login failed. Each reason is stored
                    // against the device's IP, and the device is skipped.
                    var loginResult = GuiCheckLogin.LoginWithoutAuthDialog(msgSaver, deviceID, GuiCheckLogin.LoginLevel.USER);
                    if (loginResult != null && loginResult.Count > 0)
                    {
                        currentSessionResult.SessionStatus = StatusEnum.Error;
                        foreach (var r in loginResult)
                        {
                            log.DebugFormat("ServiceBase.RestartDeviceWizardService.RestartDevicesCustom: Login has failed. Reason; {0}", r);
                            currentSessionResult.AddDeviceResult(devInfo.IPAddress, r);
                        }
                        continue;
                    }

                    log.Debug("ServiceBase.RestartDeviceWizardService.RestartDevicesCustom: Get controller.");
                    var connectionInfo = DeviceConnection.Instance.GetPrimaryConnection(deviceID);
                    var restartController = RestartDeviceController.GetRestartDeviceController(connectionInfo.ModelName, connectionInfo.GetAdaptorParams());
                    if (restartController == null)
                    {
                        log.Error("ServiceBase.RestartDeviceWizardService.RestartDevicesCustom: Get controller failed.");
                        currentSessionResult.SessionStatus = StatusEnum.Error;
                        currentSessionResult.AddDeviceResult(devInfo.IPAddress, "Failed");
                        continue;
                    }

                    log.Debug("ServiceBase.RestartDeviceWizardService.RestartDevices(): Call restart device.");
                    // The flag chooses a full device restart or a network-only restart. On success
                    // no status is set here, so the result keeps the state it was constructed
                    // with.
                    if (restartDevice)
                        restartController.RestartDevice();
                    else
                        restartController.RestartNetwork();
                }
                catch (DeviceControllerAuthenticationException de)
                {
                    currentSessionResult.SessionStatus = StatusEnum.Error;
                    var deMessage = string.Empty;
                    try
                    {
                        // Reading Message is wrapped in a try so that an error there still leaves
                        // an error entry, with an empty message. This message is the text
                        // AddRestartDevicesToLog later compares with authenticationError.
                        deMessage = de.Message;
                    }
                    catch (Exception)
                    { }
                    currentSessionResult.AddDeviceResult(devInfo.IPAddress, deMessage);
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.DeviceControllerAuthenticationException.Message: " + de.Message);
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.DeviceControllerAuthenticationException.StackTrace: " + de.StackTrace);
                }
                catch (DeviceControllerTimeoutException de)
                {
                    currentSessionResult.SessionStatus = StatusEnum.Error;
                    var deMessage = string.Empty;
                    try
                    {
                        deMessage = de.Message;
                    }
                    catch (Exception)
                    { }
                    currentSessionResult.AddDeviceResult(devInfo.IPAddress, deMessage);
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.Exception.Message: " + de.Message);
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.Exception.StackTrace: " + de.StackTrace);
                }
                catch (DeviceControllerException de)
                {
                    currentSessionResult.SessionStatus = StatusEnum.Error;
                    var deMessage = string.Empty;
                    try
                    {
                        deMessage = de.Message;
                    }
                    catch (Exception)
                    { }
                    currentSessionResult.AddDeviceResult(devInfo.IPAddress, deMessage);
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.DeviceControllerTimeoutException.Message: " + de.Message);
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.DeviceControllerTimeoutException.StackTrace: " + de.StackTrace);
                }
                catch (Exception expt)
                {
                    currentSessionResult.SessionStatus = StatusEnum.Error;
                    // Any other exception is recorded with the fixed text UNEXPECTED_RESPONSE; the
                    // real message goes only to the log.
                    currentSessionResult.AddDeviceResult(devInfo.IPAddress, "UNEXPECTED_RESPONSE");
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.Exception.Message: " + expt.Message);
                    log.Error("ServiceBase.RestartDeviceWizardService.RestartDevices.Exception.StackTrace: " + expt.StackTrace);
                }
            }
            log.Debug("ServiceBase.RestartDeviceWizardService.RestartDevices() end...");
            return sessionResults.ToArray();
        }

        /// <summary>
        /// Single-device form: wraps the device in a one-element array and returns that element's
        /// result.
        /// </summary>
        public SessionResult RestartDeviceCustom(CommunicationInfo deviceInfo, bool restartDevice)
        {
            return RestartDevicesCustom(new[] { deviceInfo }, restartDevice)[0];
        }

        #endregion

        /// <summary>
        /// Each instance gets its own id and an empty session map.
        /// </summary>
        public RestartDeviceWizardService()
        {
            instanceGuid = Guid.NewGuid().ToString();
            sessions = new Dictionary<string, SessionInfo>();
        }
    }
}
