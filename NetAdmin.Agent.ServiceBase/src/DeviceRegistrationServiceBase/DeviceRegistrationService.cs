/*
 * Runs a WCF service that registers devices in batches. A caller opens a session with a list of
 * device connection entries, submits the registration settings, polls until the batch is finished,
 * then reads a CSV log and an overall result and closes the session. init_operation_session stores
 * a SessionInfo under a new id. register_device copies the settings into it and calls
 * StartProcess, which checks each entry, caches the device and starts one thread per accepted
 * device. Each thread registers its device through its model's controller, appends a log row and
 * updates the counters under the session lock; the last thread to finish marks the session
 * finished.
 */
namespace NetAdmin.Agent.ServiceBase.DeviceRegistrationServiceBase
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Resources;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;
    using ICSharpCode.Core;
    using Fenvevo.Device.Applications.CommonDeviceProperties;
    using Fenvevo.Device.Controllers.RemoteSettingsController;
    using Fenvevo.Device.Data.DeviceInfoData;
    using Fenvevo.Device.Services.DeviceConnection;
    using Fenvevo.Device.Services.DeviceConnection.ValueObjects;
    using log4net;

    /// <summary>
    ///	DeviceRegistrationService.	
    /// </summary>
    [ServiceBehaviorAttribute(InstanceContextMode = InstanceContextMode.PerCall)]                                   
    public class DeviceRegistrationService : IDeviceRegistrationService
    {
        /// <summary>
        /// Directory holding the executing assembly, set once in the constructor.
        /// </summary>
        private string startupDirectory;

        private string instanceGuid;

        /// <summary>
        /// Open sessions keyed by the 32-hex-digit id from init_operation_session; additions and
        /// removals lock this dictionary, and the other methods look sessions up by that id.
        /// </summary>
        private Dictionary<string, SessionInfo> sessions;

        internal ILog log = LogManager.GetLogger("agent.log");

        /// <summary>
        ///	Initializes a new instance of the DeviceRegistrationService class.
        /// </summary>
        public DeviceRegistrationService()
        {
            this.startupDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            instanceGuid = Guid.NewGuid().ToString();
            this.sessions = new Dictionary<string, SessionInfo>();
        }

        #region IDeviceRegistrationService Members

        /// <summary>
        ///	Implementation of the method close_operation in the IDeviceRegistrationService interface.	
        /// </summary>
        public void close_operation(string operationSessionID)
        {
            // Any exception is only logged at debug level, so closing never fails for the caller,
            // and an empty or unknown id is ignored.
            try
            {
                log.Debug("ServiceBase.DeviceRegistrationService.close_operation called. session: " + operationSessionID);
                if (string.IsNullOrEmpty(operationSessionID))
                {
                    return;
                }

                lock(sessions)
                {
                    if (this.sessions.ContainsKey(operationSessionID))
                    {
                        this.sessions.Remove(operationSessionID);
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("ServiceBase.DeviceRegistrationService.close_operation Exception : ", e);
            }
        }

        /// <summary>
        ///	Implementation of the method get_operation_log in the IDeviceRegistrationService interface.	
        /// </summary>
        public byte[] get_operation_log(string operationSessionID)
        {
            log.Debug("ServiceBase.DeviceRegistrationService.get_operation_log called. session: " + operationSessionID);
            if (string.IsNullOrEmpty(operationSessionID))
            {
                return null;
            }

            SessionInfo si;
            // An unknown or already closed session yields null, the same as an empty id.
            if (!this.sessions.TryGetValue(operationSessionID, out si))
            {
                log.Error("ServiceBase.DeviceRegistrationService.get_operation_log non existed session: " + operationSessionID);
                return null;
            }

            log.Error("ServiceBase.DeviceRegistrationService.get_operation_log returned : " + si.OperationLog);
            // The log is the CSV text built by the session, a header row then one quoted row per
            // device, returned as UTF-8 bytes.
            return Encoding.UTF8.GetBytes(si.OperationLog);
        }

        /// <summary>
        ///	Implementation of the method get_operation_result in the IDeviceRegistrationService interface.	
        /// </summary>
        public OperationResult get_operation_result(string operationSessionID)
        {
            log.Debug("ServiceBase.DeviceRegistrationService.get_operation_result called. session: " + operationSessionID);
            if (string.IsNullOrEmpty(operationSessionID))
            {
                return null;
            }

            SessionInfo si;
            if (!this.sessions.TryGetValue(operationSessionID, out si))
            {
                log.Error("ServiceBase.DeviceRegistrationService.get_operation_result non existed session: " + operationSessionID);
                return null;
            }

            // Success is the inverse of the session's sticky error flag, so one failed device
            // makes the whole batch unsuccessful; Message is always empty.
            OperationResult operationResult = new OperationResult();
            operationResult.IsSuccessful = !si.WasError;
            operationResult.Message = string.Empty;
            log.Error("ServiceBase.DeviceRegistrationService.get_operation_result returned : " + operationResult.IsSuccessful.ToString());
            return operationResult;
        }

        /// <summary>
        ///	Implementation of the method init_operation_session in the IDeviceRegistrationService interface.	
        /// </summary>
        /// <returns> OperationSessionID </returns>
        public string init_operation_session(CommunicationInfo[] commInfoList)
        {
            log.Debug("ServiceBase.DeviceRegistrationService.init_operation_session started.");

            // Format N gives 32 hex digits with no hyphens, and callers pass this key back to
            // every other method.
            string operationSessionID = Guid.NewGuid().ToString("N");
            SessionInfo si = new SessionInfo();
            // The array is kept by reference, so StartProcess later fills null login fields in
            // these same entries.
            si.CommInfoList = commInfoList;
            lock(this.sessions)
            {
                // Dictionary.Add throws on a duplicate key, which a fresh GUID makes practically
                // impossible.
                this.sessions.Add(operationSessionID, si);
            }

            log.Debug("ServiceBase.DeviceRegistrationService.init_operation_session End. result: " + operationSessionID);
            return operationSessionID;
        }

        /// <summary>
        ///	Implementation of the method register_device in the IDeviceRegistrationService interface.	
        /// </summary>
        public void register_device(string operationSessionID, string registrationBy, string url, string proxyUsername, string proxyPassword, string accessCode, string username, string password, string description)
        {
            log.Debug("ServiceBase.DeviceRegistrationService.register_device called. session: " + operationSessionID);
            // An empty or unknown session makes the call a no-op apart from logging, so the caller
            // gets no error, and is_operation_finished then reports true for that id.
            if (string.IsNullOrEmpty(operationSessionID))
            {
                return;
            }

            SessionInfo si;
            if (!this.sessions.TryGetValue(operationSessionID, out si))
            {
                log.Error("ServiceBase.DeviceRegistrationService.register_device non existed session: " + operationSessionID);
                return;
            }

            // The device threads read these values later, so they must be set before StartProcess
            // runs.
            si.RegistrationBy = registrationBy;
            si.Url = url;
            si.ProxyUsername = proxyUsername;
            si.ProxyPassword = proxyPassword;
            si.AccessCode = accessCode;
            si.Username = username;
            si.Password = password;
            si.Description = description;

            // Runs on the calling thread until every accepted device has its own thread started;
            // it returns before the registrations complete, so callers poll is_operation_finished.
            si.StartProcess();

            log.Error("ServiceBase.DeviceRegistrationService.register_device ended.");
        }

        public bool is_operation_finished(string operationSessionID)
        {
            try
            {
                // The indexer throws for a null or unknown id, and the catch turns that into true,
                // so a closed or never-opened session reads as finished.
                return this.sessions[operationSessionID].Finished;
            }
            catch (Exception)
            {
                return true;
            }
        }


        #endregion

        #region Private class SessionInfo
        /// <summary>
        /// Holds one batch: the device entries, the registration settings shared by all its
        /// devices, the CSV log text, the error flag and the counters that decide completion. The
        /// log, the queue and the counters are all guarded by a lock on the instance itself.
        /// </summary>
        private class SessionInfo
        {
            private CommunicationInfo[] commInfoList;

            /// <summary>
            /// Starts empty, so the first append in StartProcess leaves just the header row.
            /// </summary>
            private string operationLog = string.Empty;

            private bool finished;

            /// <summary>
            /// Once true it stays true; see the WasError setter.
            /// </summary>
            private bool wasError;

            #region RegisterDevice

            private DeviceRegistrationObj deviceRegistrationObj;

            private string registrationBy;

            private string url;

            private string proxyUsername;

            private string proxyPassword;

            private string accesscode;

            private string username;

            private string password;

            private string description;
            #endregion

            /// <summary>
            /// Device ids that passed the checks in StartProcess and still wait for a thread;
            /// filled before any thread starts and drained under the instance lock.
            /// </summary>
            private List<string> notProcessedDevices;

            /// <summary>
            /// Device threads currently running; each thread removes itself in its finally block.
            /// </summary>
            private List<Thread> threads = new List<Thread>();

            /// <summary>
            /// Number of devices queued, which TryToStartProcessingNextDevice compares with
            /// processedNumber to decide completion.
            /// </summary>
            private int totalNumber;

            private int waitingNumber;   

            /// <summary>
            /// Incremented once per device thread in its finally block, whether or not the
            /// registration succeeded.
            /// </summary>
            private int processedNumber;

            private int processingNumber;

            private DateTime completionTime = DateTime.MinValue;

            internal ILog log = LogManager.GetLogger("agent.log");

            /// <summary>
            /// Initializes a new instance of the SessionInfo class.
            /// </summary>
            public SessionInfo()
            {
                log.Info("DeviceRegistrationService->Session->SessionInfo()");
            }  

            public CommunicationInfo[] CommInfoList
            {
                get
                {
                    return this.commInfoList;
                }

                set
                {
                    this.commInfoList = value;
                }
            }

            public bool Finished
            {
                get 
                { 
                    return this.finished; 
                }

                set 
                { 
                    this.finished = value; 
                }
            }

            public string OperationLog
            {
                get
                {
                    return this.operationLog;
                }

                set
                {
                    this.operationLog = value;
                }
            }

            public bool WasError
            {
                get
                {
                    return this.wasError;
                }

                set
                {
                    // The setter ORs the value in, so assigning false leaves an earlier error in
                    // place and only true changes the flag.
                    this.wasError |= value;
                }
            } 

            public DeviceRegistrationObj DeviceRegistrationObj
            {
                get
                {
                    return deviceRegistrationObj;
                }
                set
                {
                   this.deviceRegistrationObj = value;
                }
            }

            public string RegistrationBy
            {
                get
                {
                    return registrationBy;
                }
                set
                {
                    this.registrationBy = value;
                }

            }

            public string Url
            {
                get
                {
                    return url;
                }
                set
                {
                    this.url = value;
                }

            }

            public string ProxyUsername
            {
                get
                {
                    return proxyUsername;
                }
                set
                {
                    this.proxyUsername = value;
                }
            }

            public string ProxyPassword
            {
                get
                {
                    return proxyPassword;
                }
                set
                {
                    this.proxyPassword = value;
                }
            }

            public string AccessCode
            {
                get
                {
                    return accesscode;
                }
                set
                {
                    this.accesscode = value;
                }
            }

            public string Username
            {
                get
                {
                    return username;
                }
                set
                {
                    this.username = value;
                }

            }

            public string Password
            {
                get
                {
                    return password;
                }
                set
                {
                    this.password = value;
                }

            }

            public string Description
            {
                get
                {
                    return description;
                }
                set
                {
                    this.description = value;
                }
            }

            public void StartProcess()
            {
                try
                {
                    // Header row of the CSV log; each device row below has the same six quoted
                    // columns.
                    this.AddMessageToLog("Model name,IP address,Host name,Process type,Result,Reason" + Environment.NewLine);
                    this.notProcessedDevices = new List<string>();
                    // commInfoList must be set before this call; if it is null, the loop throws
                    // and the exception is caught and only logged below, with no device started.
                    foreach (CommunicationInfo comInfo in this.commInfoList)
                    {
                        // Null login fields are replaced with empty strings, so the emptiness
                        // check below can call Equals on them.
                        if (comInfo.LoginParams == null)
                        {
                            comInfo.LoginParams = new LoginParams();
                        }

                        if (comInfo.LoginParams.CommandCenterPassword == null)
                        {
                            comInfo.LoginParams.CommandCenterPassword = string.Empty;
                        }

                        if (comInfo.LoginParams.Login == null)
                        {
                            comInfo.LoginParams.Login = string.Empty;
                        }

                        if (comInfo.LoginParams.Password == null)
                        {
                            comInfo.LoginParams.Password = string.Empty;
                        }

                        // A null id means the device could not be added to the cache; it gets a
                        // failed row with a not-connected reason and is skipped.
                        string deviceId = ServiceBaseHelper.AddDeviceToCache(comInfo, log);
                        
                        if (deviceId == null)
                        {
                            // Model, host and process type are unknown here, so those columns stay
                            // empty, and {6} is filled with an empty string.
                            this.AddMessageToLog(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5} {6}\"",
                                                    string.Empty,
                                                    comInfo.IPAddress,
                                                    string.Empty,
                                                    string.Empty,
                                                    LocalizeManager.GetLocalized("hypas_result_failed"),
                                                    string.Format(LocalizeManager.GetLocalized("hypas_reason_device_status_error"), LocalizeManager.GetLocalized("not_connected")),
                                        string.Empty) + Environment.NewLine);
                            this.wasError = true;
                            continue;
                        }
                        else if (comInfo.LoginParams.Login.Equals(string.Empty) || comInfo.LoginParams.Password.Equals(string.Empty))
                        {
                             // Entries lacking a login or password are logged as authentication
                             // failures and never queued.
                             this.AddToLog(deviceId, "Failed", LocalizeManager.GetLocalized(ResourceService.GetString("pac_auth_fail")));
                            this.wasError = true;
                            continue;

                        }

                        // Only entries that passed both checks are queued; for example, three
                        // entries with one unreachable and one lacking a password queue one
                        // device.
                        this.notProcessedDevices.Add(deviceId);
                    }

                    // Finished is set when the last queued device has its log row.
                    lock (this)
                    {
                        // totalNumber is compared with processedNumber in
                        // TryToStartProcessingNextDevice, so it is set under the same lock.
                        this.totalNumber = this.notProcessedDevices.Count;
                    }
                    // Each call dequeues one device and starts its thread, so all queued devices
                    // run at once rather than one after another.
                    for (int i = 0; i < this.totalNumber; i++)
                    {
                        this.TryToStartProcessingNextDevice();
                    }
                    // With no queued devices, this extra call sees 0 processed of 0 and sets
                    // finished at once; otherwise it sets finished only if every device thread has
                    // already completed.
                    this.TryToStartProcessingNextDevice();
                }
                catch (Exception e)
                {
                   log.Error("DeviceRegistrationService->StartProcess() Exception : ",e);
                }
            }

            private void TryToStartProcessingNextDevice()
            {
                lock (this)
                {
                    if (notProcessedDevices.Count > 0)
                    {
                        // Takes the first queued id; Remove deletes the first occurrence, which is
                        // this entry.
                        string deviceId = notProcessedDevices[0];
                        this.notProcessedDevices.Remove(deviceId);
                        // The device id reaches ProcessOneDevice as the thread's start parameter.
                        Thread t = new Thread(ProcessOneDevice);
                        threads.Add(t);
                        t.Start(deviceId);
                    }
                    else if (this.processedNumber == this.totalNumber)
                    {
                        // Reached only with an empty queue. With 3 devices, the first two threads
                        // to finish see 1 and 2 of 3 and do nothing, and the third sees 3 of 3 and
                        // sets the flag.
                        this.finished = true;
                    }

                }
            }

            private void ProcessOneDevice(object par)
            {
                string deviceId = null;
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
                try
                {
                    // par is the id passed to Thread.Start; the as cast yields null for anything
                    // that is not a string.
                    deviceId = par as string;
                    log.Debug("DeviceRegistrationService->ProcessOneDevice() Start processing device ID: " + deviceId);
                    // The counters change under the same instance lock that
                    // TryToStartProcessingNextDevice reads them with.
                    lock (this)
                    {
                        --waitingNumber;
                        ++processingNumber;
                    }

                    // Defaults that stand if nothing below overwrites them.
                    string reason = string.Empty;
                    string result = "Failed";

                    try
                    {
                        // Gets the device's primary connection and a registration controller for
                        // its model; an exception from either lands in the outer catch and records
                        // a failure.
                        ConnectionInfo primaryConnectionInfo = DeviceConnection.Instance.GetPrimaryConnection(deviceId);
                        log.Debug("DeviceRegistrationService->ProcessOneDevice() Start processing IP: " + primaryConnectionInfo.IpAddress);
                        IDeviceRegistrationController drs = DeviceRegistrationController.GetController(
                            primaryConnectionInfo.ModelName, primaryConnectionInfo.GetAdaptorParams());

                        DeviceRegistrationObj drsObj = new DeviceRegistrationObj();
                        // RegistrationBy is matched case-insensitively against three names. A null
                        // value throws here, and the outer catch records it as a failure; a value
                        // matching no name leaves RegistrationMode as DeviceRegistrationObj sets
                        // it.
                        if (this.RegistrationBy.Equals("UseAccessCode", StringComparison.OrdinalIgnoreCase))
                            drsObj.RegistrationMode = DeviceRegistrationObj.RegistrationModeType.UseAccessCode;
                        else if (this.RegistrationBy.Equals("UseUsernameAccessCode", StringComparison.OrdinalIgnoreCase))
                            drsObj.RegistrationMode = DeviceRegistrationObj.RegistrationModeType.UseUsernameAccessCode;
                        else if (this.RegistrationBy.Equals("UserUsernamePassword", StringComparison.OrdinalIgnoreCase))
                            drsObj.RegistrationMode = DeviceRegistrationObj.RegistrationModeType.UseUsernamePassword;

                        drsObj.URL = this.Url;
                        drsObj.ProxyUsername = this.ProxyUsername;
                        drsObj.ProxyPassword = this.ProxyPassword;
                        drsObj.AccessCode = this.AccessCode;
                        drsObj.UserName = this.Username;
                        drsObj.Password = this.Password;
                        drsObj.Description = this.Description;
                       
                        try
                        {
                            // The proxy is set on the controller before the registration call, and
                            // a throw from either call lands in the catch below.
                            drs.SetRegistrationProxy(drsObj);
                            drs.RegisterDevice(drsObj);

                            // Through the ORing setter this keeps any earlier failure; only this
                            // device's row is marked Success.
                            this.WasError = false;
                            result = "Success";
                        }
                        catch (Exception e)
                        {
                            log.Error("DeviceRegistrationService->drs.RegisterDevice(drsObj) Exception catch  : ", e);
                            // Sets the field directly; either way, the flag only ever moves to
                            // true here.
                            this.wasError = true;
                            reason = LocalizeManager.GetLocalized(ResourceService.GetString("remoteSettings_unexpected_device_response"));
                            result = LocalizeManager.GetLocalized(ResourceService.GetString("Failed"));
                        }

                    }
                    catch (Exception e)
                    {
                        // Failures before the registration call, such as a missing primary
                        // connection, get the same failed row and reason as a rejected
                        // registration.
                        log.Debug("DeviceRegistrationService->ProcessOneDevice() (0) Exception catch  : ", e);
                        result = LocalizeManager.GetLocalized(ResourceService.GetString("Failed"));
                        reason = LocalizeManager.GetLocalized(ResourceService.GetString("remoteSettings_unexpected_device_response"));
                        this.wasError = true;
                    }

                    // Every path through the inner blocks reaches this, so each queued device gets
                    // one row unless AddToLog itself throws.
                    this.AddToLog(deviceId, result, reason);
                }

                catch (Exception e)
                {
                    // Reached if writing the row throws; that device then has no row in the log
                    // but still counts as processed in the finally block.
                    this.wasError = true;

                    log.Error("DeviceRegistrationService->ProcessOneDevice() {1} Exception catch  : ", e);
                    return;
                }
                finally
                {
                    // This runs even after the early return, so the thread list and counters are
                    // always updated, and the next device starts or the session finishes.
                    lock (this)
                    {
                        this.threads.Remove(Thread.CurrentThread);
                        ++processedNumber;
                        --processingNumber;
                    }
                    // Called outside the lock because it takes the lock again; it starts a device
                    // still queued, if any, or else checks whether the batch is done.
                    this.TryToStartProcessingNextDevice();
                }
                log.Debug("DeviceRegistrationService->ProcessOneDevice() ended ");
            }

            private void getRegistrationModeType(out DeviceRegistrationObj drsObj)
            {
                drsObj = new DeviceRegistrationObj();

                if (RegistrationBy.Equals("UseAccessCode", StringComparison.OrdinalIgnoreCase))
                {
                    drsObj.RegistrationMode = DeviceRegistrationObj.RegistrationModeType.UseAccessCode;

                }
                else if (RegistrationBy.Equals("UseUsernameAccessCode", StringComparison.OrdinalIgnoreCase))
                {
                    drsObj.RegistrationMode = DeviceRegistrationObj.RegistrationModeType.UseUsernameAccessCode;
                }
                else if (RegistrationBy.Equals("UserUsernamePassword", StringComparison.OrdinalIgnoreCase))
                {
                    drsObj.RegistrationMode = DeviceRegistrationObj.RegistrationModeType.UseUsernamePassword;
                }
            }

            private void AddToLog(string deviceId, string result, string reason)
            {
                string publishResult;
                // Any result other than the exact string Success is written as failed, including
                // the localized failure text set by the catch blocks.
                if (result == "Success")
                {
                    publishResult = LocalizeManager.GetLocalized("hypas_result_success");
                }
                else
                {
                    publishResult = LocalizeManager.GetLocalized(ResourceService.GetString("Failed"));
                }
                // Device details come from the in-memory device table; DBNull becomes null, which
                // string.Format writes as an empty column.
                var modelName = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "MODEL_NAME"));
                var ipAddress = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "IP_ADDRESS"));
                var hostName = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "HOST_NAME"));

                // Device threads call this concurrently, so the row goes through the lock that
                // AddMessageToLog takes.
                this.AddMessageToLog(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\"",
                    modelName,
                    ipAddress,
                    hostName,
                    LocalizeManager.GetLocalized("DeviceRegistration"),
                    publishResult,
                    LocalizeManager.GetLocalized(reason)) + Environment.NewLine);
            }

            private void Debug(string message, string result)
            {
                log.DebugFormat("{0} DeviceRegistrationResult(result = {1})", message, result);
            }

            private static object CorrectNull(object obj)
            {
                // DBNull cannot be cast to string, so it becomes null before the callers' casts.
                if (obj is DBNull)
                {
                    return null;
                }

                return obj;
            }

            private void AddMessageToLog(string message)
            {
                lock (this)
                {
                    // Strings are immutable, so += builds a new string, and the lock keeps
                    // concurrent rows from overwriting each other's appends.
                    this.operationLog += message;
                }
            }
        }
        #endregion SessionInfo

    }
}
