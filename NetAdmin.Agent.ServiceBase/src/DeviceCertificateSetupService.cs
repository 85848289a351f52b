/*
 * Runs certificate setup on a list of networked devices as a service. A client opens an operation
 * with a device list, picks one action (import, delete or assign a device certificate, import or
 * delete a root certificate, or retrieve a device certificate through SCEP), polls for completion,
 * then fetches the overall result and a per-device log. Each operation id keys a SessionInfo in
 * the sessions dictionary, so init_operation_session must come first. The action methods fill the
 * session's fields and call StartProcess, which identifies the devices on the calling thread and
 * then hands them to a bounded set of worker threads that each handle one device and append one
 * quoted CSV line to the session log. When the last identified device is counted, the session is
 * marked finished and any uploaded certificate file, stored in a Repository folder beside the
 * assembly, is deleted.
 */
using System.ServiceModel;
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using System.Linq;
using Fenvevo.Core;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Services.Soap.DeviceSettingManagement.CertificationManagement;
using Fenvevo.Device.Controllers.CertificateSetupController;
using Fenvevo.Device.Controllers.CertificateSetupController.ValueObjects;
using CertificateSetupController = Fenvevo.Device.Controllers.CertificateSetupController;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Data.DeviceInfoData;
using Fenvevo.Device.Services.SnmpDiscovery;
using Fenvevo.Device.Services.MultiSetService;
using Fenvevo.Device.Controllers.FirmwareController;
using Fenvevo.Device.Controllers.RestartDeviceController;
using Fenvevo.Device.Controllers.HyPASController;
using Fenvevo.Device.Controllers.RemoteSettingsController;
using log4net;

namespace NetAdmin.Agent.ServiceBase
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceCertificateSetupService : IDeviceCertificateSetupService
    {
        /// <summary>
        /// Folder of the running assembly; GetInstanceFolder builds the Repository path for stored
        /// certificate files under it.
        /// </summary>
        private string startupDirectory;
        private string instanceGuid;
        /// <summary>
        /// Open operations keyed by the id init_operation_session returns; adds and removes take a
        /// lock on this dictionary, and every other service method looks sessions up here by that
        /// id.
        /// </summary>
        private Dictionary<string, SessionInfo> sessions;
        internal ILog log = LogManager.GetLogger("agent.log");

        // from agent_certsetup.log
        internal static ILog logm = LogManager.GetLogger("agent_certsetup.log");

        public DeviceCertificateSetupService()
        {
            // Location is the full path of the loaded assembly file, so GetDirectoryName yields
            // the folder that holds it.
            this.startupDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            this.instanceGuid = Guid.NewGuid().ToString();
            this.sessions = new Dictionary<string, SessionInfo>();
        }

        /// <summary>
        /// Certificates: Returns operation id that identifies current operation
        /// </summary>
        public string init_operation_session(CommunicationInfo[] commInfoList)
        {
            // Format "N" gives 32 hex digits with no hyphens; this string is the operation id the
            // client passes to every later call on this service.
            string result = Guid.NewGuid().ToString("N");
            logm.Debug("INFO  |Web server call [" + result + "]: init_operation_session");
            log.Debug("ServiceBase.DeviceCertificateSetupService.init_operation_session started.");

            // Only the device list is stored at this point; the action, its parameters and the
            // actual processing come later from one of the import, delete, assign or retrieve
            // calls.
            SessionInfo info = new SessionInfo();
            info.CommInfoList = commInfoList;
            // Locked because Add can run alongside the Remove in close_operation; Add would throw
            // on a repeated key, which is not expected from a fresh GUID.
            lock (this.sessions)
            {
                this.sessions.Add(result, info);
            }

            log.Debug("ServiceBase.DeviceCertificateSetupService.init_operation_session End. result: " + result);
            return result;
        }

        /// <summary>
        /// Certificates: sets operation as import device certificate
        /// </summary>
        public void import_device_certificate(string operationSessionID, byte[] certificateFile, string password, Protocol[] protocols)
        {
        	log.Debug(string.Format("ServiceBase.DeviceCertificateSetupService.import_device_certificate() session={0};", operationSessionID));

            SessionInfo sinfo;
            // An unknown id is only logged by tryGetSessionInfo; the call then returns without
            // error and nothing is started.
            if (this.tryGetSessionInfo(operationSessionID, out sinfo))
            {
                // set operation
                sinfo.ActionType = SessionInfo.Action.Import;

                // set values for import
                sinfo.CertificateType = SessionInfo.Certificate.Device;
                // The bytes are written to a new .dat file and the session keeps only its path;
                // worker threads read the file by that path, and it is deleted after the last
                // device has been counted.
                sinfo.CertificateFileName = this.StoreFile(certificateFile);
                // Handed to the controller together with the file; root imports never set it and
                // keep the empty default.
                sinfo.CertificatePassword = password;
                // Each entry must be a key of protocolsMap, because the worker translates them
                // with the map's indexer; an unmapped value throws and that device fails with
                // reason Unknown, while an empty array leads to HTTPS_Client alone.
                sinfo.Protocols = protocols;
                // Device identification runs synchronously inside StartProcess, so this call
                // returns only after every listed device has been looked up; the certificate work
                // itself continues on worker threads.
                sinfo.StartProcess();
            }
        }

        /// <summary>
        /// Certificates: sets operation as import root certificate
        /// </summary>
        public void import_root_certificate(string operationSessionID, byte[] certificateFile)
        {
            log.Debug(string.Format("ServiceBase.DeviceCertificateSetupService.import_root_certificate() session={0};", operationSessionID));

            SessionInfo sinfo;
            // Same lookup as the other actions: an unknown id is logged and the call returns
            // quietly.
            if (this.tryGetSessionInfo(operationSessionID, out sinfo))
            {
                // set operation
                sinfo.ActionType = SessionInfo.Action.Import;

                // set values for import
                sinfo.CertificateType = SessionInfo.Certificate.Root;
                // Stored the same way as a device certificate; no password or protocols are taken
                // for a root import, and the controller receives only the path.
                sinfo.CertificateFileName = this.StoreFile(certificateFile);
                sinfo.StartProcess();
            }
        }

        /// <summary>
        /// Certificates: sets operation as delete device certificate
        /// </summary>
        public void delete_device_certificate(string operationSessionID, string subject)
        {
            log.Debug(string.Format("ServiceBase.DeviceCertificateSetupService.delete_device_certificate() session={0}; subject={1}", operationSessionID, subject));

            SessionInfo sinfo;
            if (this.tryGetSessionInfo(operationSessionID, out sinfo))
            {
                // set operation
                sinfo.ActionType = SessionInfo.Action.Delete;

                // set values for delete
                sinfo.CertificateType = SessionInfo.Certificate.Device;
                // The subject names the certificate on the device to remove; it is passed to the
                // controller unchanged.
                sinfo.CertificateSubject = subject;
                sinfo.StartProcess();
            }
        }

        /// <summary>
        /// Certificates: sets operation as delete roor certificate
        /// </summary>
        public void delete_root_certificate(string operationSessionID, string subject)
        {
            log.Debug(string.Format("ServiceBase.DeviceCertificateSetupService.delete_root_certificate() session={0}; subject={1}", operationSessionID, subject));

            SessionInfo sinfo;
            if (this.tryGetSessionInfo(operationSessionID, out sinfo))
            {
                // set operation
                sinfo.ActionType = SessionInfo.Action.Delete;

                // set values for delete
                sinfo.CertificateType = SessionInfo.Certificate.Root;
                // Root deletion is also by subject; the worker routes it to the controller's root
                // deletion method.
                sinfo.CertificateSubject = subject;
                sinfo.StartProcess();
            }
        }

        /// <summary>
        /// Translates the service's Protocol values into the controller's ASSIGNMENT_PROTOCOL_TYPE.
        /// Most names match, but some differ, such as the PEAP MSCHAPv2 entry mapping to
        /// _802_1x_PEAP and the network SQL, LDAP and email entries mapping to TCP_SQL, TCP_LDAP
        /// and TCP_SMTP. Import and Assign look up every requested protocol here, so a Protocol
        /// missing from this table makes that device fail.
        /// </summary>
        public static readonly Dictionary<Protocol, ASSIGNMENT_PROTOCOL_TYPE> protocolsMap = new Dictionary<Protocol, ASSIGNMENT_PROTOCOL_TYPE>
        {
            { Protocol.SSL_TLS_4           ,    ASSIGNMENT_PROTOCOL_TYPE.SSL_TLS_4            }
          , { Protocol.SSL_TLS_C           ,    ASSIGNMENT_PROTOCOL_TYPE.SSL_TLS_C            }
          , { Protocol.TCPIP_HTTP_S        ,    ASSIGNMENT_PROTOCOL_TYPE.TCPIP_HTTP_S         }
          , { Protocol.RP_HTTPS            ,    ASSIGNMENT_PROTOCOL_TYPE.RP_HTTPS             }
          , { Protocol.IPP_S               ,    ASSIGNMENT_PROTOCOL_TYPE.IPP_S                }
          , { Protocol.FTP_S               ,    ASSIGNMENT_PROTOCOL_TYPE.FTP_S                }
          , { Protocol.CERTPROV_GPF        ,    ASSIGNMENT_PROTOCOL_TYPE.CERTPROV_GPF         }
          , { Protocol._802_1x_EAP_TLS     ,    ASSIGNMENT_PROTOCOL_TYPE._802_1x_EAP_TLS      }
          , { Protocol._802_1x_PEAP_MSCHAPv2,    ASSIGNMENT_PROTOCOL_TYPE._802_1x_PEAP         }
          , { Protocol._802_1x_PEAP_TLS    ,    ASSIGNMENT_PROTOCOL_TYPE._802_1x_PEAP_TLS     }
          , { Protocol.NetworkSql          ,    ASSIGNMENT_PROTOCOL_TYPE.TCP_SQL              }
          , { Protocol.NetworkLdap         ,    ASSIGNMENT_PROTOCOL_TYPE.TCP_LDAP             }
          , { Protocol.NetworkEmail        ,    ASSIGNMENT_PROTOCOL_TYPE.TCP_SMTP             }
          , { Protocol.RP_HTTP             ,    ASSIGNMENT_PROTOCOL_TYPE.RP_HTTP              }
          , { Protocol.TCPIP_HTTP          ,    ASSIGNMENT_PROTOCOL_TYPE.TCPIP_HTTP           }
          , { Protocol.IPP                 ,    ASSIGNMENT_PROTOCOL_TYPE.IPP                  }
          , { Protocol.FTP                 ,    ASSIGNMENT_PROTOCOL_TYPE.FTP                  }
          , { Protocol.HTTPS_CLIENT        ,    ASSIGNMENT_PROTOCOL_TYPE.HTTPS_Client         }
          , { Protocol.IPsec_IKEv1         ,    ASSIGNMENT_PROTOCOL_TYPE.IPSEC_IKEv1          }
          , { Protocol.IPsec_IKEv2_RFC7296 ,    ASSIGNMENT_PROTOCOL_TYPE.IPSEC_IKEv2_RFC7296  }
          , { Protocol.IPsec_IKEv2_RFC8247 ,    ASSIGNMENT_PROTOCOL_TYPE.IPSEC_IKEv2_RFC8247  }
        };

        /// <summary>
        /// Certificates: sets operation as assign device certificate
        /// </summary>
        public void assign_device_certificate(string operationSessionID, string subject, Protocol[] protocols)
        {
            log.Debug(string.Format("ServiceBase.DeviceCertificateSetupService.assign_device_certificate() session={0}; subject={1}", operationSessionID, subject));

            SessionInfo sinfo;
            if (this.tryGetSessionInfo(operationSessionID, out sinfo))
            {
                // set operation
                sinfo.ActionType = SessionInfo.Action.Assign;

                // set values for assign
                sinfo.CertificateType = SessionInfo.Certificate.Device;
                // For Assign the subject selects a certificate already on the device and the
                // protocols say where to bind it; no file is stored.
                sinfo.CertificateSubject = subject;
                sinfo.Protocols = protocols;
                sinfo.StartProcess();
            }
        }

        /// <summary>
        /// Stores SCEP enrollment settings and certificate request fields on the session and starts
        /// it. Each isXxxEmpty flag says the matching value was not supplied, so the worker leaves
        /// that value unmarked as specified; for the int settings zero plays that role instead.
        /// </summary>
        public void retrieve_device_certificate(string operationSessionID, string installationArea, string caServerAddress, string caChallengePassword, bool verifyServerCert, bool isServerCertEmpty, bool verifyDeviceCert, bool isDeviceCertEmpty, int timeout, bool autoRenew, bool isAutoRenewEmpty, int renewalPeriod, int autoCertVerLevel, int checkInterval, Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.SCEP_REVOCATION_CHECK_TYPE revocType, bool isRevocTypeEmpty, string proxyUsername, string proxyPassword, string countryCode, string state, string localName, string orgName, string orgUnName, string commonName, string email, CREATE_SELF_CERTIFICATE_KEY_LENGTH_TYPE keyLength, SUBJECT_ALTERNATIVE_NAME_TYPE subjAltName)
        {
            // Both the challenge password and the proxy password are replaced with *** in this
            // debug line; every other parameter is written as given.
            log.Debug(string.Format("[DeviceCertificateSetupService] ServiceBase.DeviceCertificateSetupService.retrieve_device_certificate() session={0}; installationArea={1}; caServerAddress={2}; caChallengePassword={3}; verifyServerCert={4}; isServerCertEmpty={5}; verifyDeviceCert={6}; isDeviceCertEmpty={7} timeout={8}; autoRenew={9}; isAutoRenewEmpty={10}; renewalPeriod={11}; autoCertVerLevel={12}; checkInterval={13}; revoceType={14};isRevocTypeEmpty={15}; proxyUsername={16}; proxyPassword={17}; countryCode={18}; state={19}; localName={20}; orgName={21}; orgUnName={22}; commonName={23}; email={24}; keyLenth={25}; subjAltName={26};", operationSessionID, installationArea, caServerAddress, "***", verifyServerCert, isServerCertEmpty, verifyDeviceCert, isDeviceCertEmpty, timeout, autoRenew, isAutoRenewEmpty, renewalPeriod, autoCertVerLevel, checkInterval, revocType, isRevocTypeEmpty, proxyUsername, "***", countryCode, state, localName, orgName, orgUnName, commonName, email, keyLength, subjAltName));

            SessionInfo sinfo;
            if (this.tryGetSessionInfo(operationSessionID, out sinfo))
            {
                // set operation
                sinfo.ActionType = SessionInfo.Action.Retrieve;

                // set values for retrieve
                sinfo.CertificateType = SessionInfo.Certificate.Device;

                // Later matched case-insensitively against the texts Device certificate 2 to
                // Device certificate 5; any other text leaves the area as ScepValue and CsrValue
                // set it.
                sinfo.InstallationArea = installationArea;
                sinfo.CaServerAddress = caServerAddress;
                sinfo.CaChallengePassword = caChallengePassword;
                sinfo.VerifyServerCert = verifyServerCert;
                sinfo.IsServerCertEmpty = isServerCertEmpty;
                sinfo.VerifyDeviceCert = verifyDeviceCert;
                sinfo.IsDeviceCertEmpty = isDeviceCertEmpty;
                sinfo.Timeout = timeout;
                sinfo.AutoRenew = autoRenew;
                sinfo.IsAutoRenewEmpty = isAutoRenewEmpty;
                sinfo.RenewalPeriod = renewalPeriod;
                sinfo.AutoCertVerLevel = autoCertVerLevel;
                sinfo.CheckInterval = checkInterval;
                sinfo.RevocType = revocType;
                sinfo.IsRevocTypeEmpty = isRevocTypeEmpty;
                sinfo.ProxyUsername = proxyUsername;
                sinfo.ProxyPassword = proxyPassword;
                sinfo.CountryCode = countryCode;
                sinfo.State = state;
                sinfo.LocalName = localName;
                sinfo.OrgName = orgName;
                sinfo.OrgUnName = orgUnName;
                sinfo.CommonName = commonName;
                sinfo.Email = email;
                sinfo.KeyLength = keyLength;
                sinfo.SubjAltName = subjAltName;

                // Nothing is written to disk for a retrieve, so the file deletion at the end of
                // the session has no path to remove.
                sinfo.StartProcess();
            }
        }

        public bool is_auto_cert_supported(string baseModelName)
        {
            log.Debug("[DeviceCertificateSetupService] is_auto_cert_supported: " + baseModelName);

            // The answer depends only on the base model name; no session is needed or touched.
            bool isAutoCertSupported = AutoCertSupport.IsAutoCertSuppported(baseModelName);

            log.Debug("[DeviceCertificateSetupService] isAutoCertSupported: " + isAutoCertSupported.ToString());

            return isAutoCertSupported;
        }

        // is operation finished
        public bool is_operation_finished(string operationSessionID)
        {
            logm.Debug("INFO  |Web server call [" + operationSessionID + "]: is_operation_finished");
            // A null or unknown id makes the indexer throw, and the catch then reports the
            // operation as finished, so a poller stops instead of waiting on it.
            try
            {
                // Finished is set by a worker once every identified device has been counted; it is
                // read here without taking a lock.
                return this.sessions[operationSessionID].Finished;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Returns the result of the operation for a completed session.
        /// </summary>
        public OperationResult get_operation_result(string operationSessionID)
        {
            logm.Debug("INFO  |Web server call [" + operationSessionID + "]: get_operation_result");
            log.Debug("ServiceBase.DeviceCertificateSetupService.get_operation_result called. session: " + operationSessionID);
            // A null or empty id returns null rather than a result object.
            if (string.IsNullOrEmpty(operationSessionID))
            {
                return null;
            }

            SessionInfo sinfo;
            if (!this.sessions.TryGetValue(operationSessionID, out sinfo))
            {
                log.Error("ServiceBase.DeviceCertificateSetupService.get_operation_result non existed session: " + operationSessionID);
                return null;
            }

            OperationResult result = new OperationResult();
            // IsSuccessful is false if any device failed, was not identified or hit an exception,
            // because WasError only ever turns on; a cancelled device alone does not set it. The
            // result is built whether or not the session has finished.
            result.IsSuccessful = !sinfo.WasError;
            // Per-device details live only in the operation log; the message is always empty.
            result.Message = "";
            log.Debug("ServiceBase.DeviceCertificateSetupService.get_operation_result returned : " + result.IsSuccessful.ToString());
            return result;
        }

        /// <summary>
        /// Returns the operation log for a completed session.
        /// </summary>
        public byte[] get_operation_log(string operationSessionID)
        {
            logm.Debug("INFO  |Web server call [" + operationSessionID + "]: get_operation_log");
            log.Debug("ServiceBase.DeviceCertificateSetupService.get_operation_log called. session: " + operationSessionID);
            // Same guard as get_operation_result: a null or empty id, or an unknown one, gives
            // null.
            if (string.IsNullOrEmpty(operationSessionID))
            {
                return null;
            }

            SessionInfo sinfo;
            if (!this.sessions.TryGetValue(operationSessionID, out sinfo))
            {
                log.Error("ServiceBase.DeviceCertificateSetupService.get_operation_log non existed session: " + operationSessionID);
                return null;
            }

            log.Debug("ServiceBase.DeviceCertificateSetupService.get_operation_log returned : " + sinfo.OperationLog);
            // The log is the accumulated CSV lines, one per device with its own line break,
            // returned as UTF-8 bytes; an empty log gives an empty array.
            return System.Text.Encoding.UTF8.GetBytes(sinfo.OperationLog);
        }

        /// <summary>
        /// Closes current operation.
        /// </summary>
        public void close_operation(string operationSessionID)
        {
            logm.Debug("INFO  |Web server call [" + operationSessionID + "]: close_operation");
            // Any exception is caught and logged at debug level, so closing never raises an error
            // toward the client.
            try
            {
                log.Debug("ServiceBase.DeviceCertificateSetupService.close_operation called. session: " + operationSessionID);
                if (string.IsNullOrEmpty(operationSessionID))
                {
                    return;
                }

                // Removing an unknown id does nothing. Worker threads already running hold their
                // own reference to the SessionInfo and still finish their devices.
                lock (this.sessions)
                {
                    if (this.sessions.ContainsKey(operationSessionID))
                    {
                        this.sessions.Remove(operationSessionID);
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug("ServiceBase.DeviceCertificateSetupService.close_operation Exception : ", e);

            }
        }

        /// <summary>
        /// Cancels current operation.
        /// </summary>
        public void cancel_operation(string operationSessionID)
        {
            log.Debug("cancel_operation [" + operationSessionID + "]: cancel_operation");
            try
            {
                // Only raises the flag: devices already being processed run to the end, and each
                // device a worker picks up afterwards skips its work and is logged as cancelled.
                // An unknown id throws inside the try and is only logged.
                sessions[operationSessionID].IsCanceled = true;
            }
            catch (Exception e)
            {
                log.Debug("cancel_operation: Failed to cancel current operation", e);
            }
        }

        /// <summary>
        /// Reads the dictionary without taking its lock and logs an error when the id is unknown;
        /// callers treat false as a quiet no-op.
        /// </summary>
        private bool tryGetSessionInfo(string operationSessionID, out SessionInfo sessionInfo)
        {
            bool result = this.sessions.TryGetValue(
                                    operationSessionID,
                                    out sessionInfo);

            if (!result)
            {
                log.Error("ServiceBase.DeviceCertificateSetupService.tryGetSessionInfo non existed session: " + operationSessionID);
            }

            return result;
        }

        /// <summary>
        /// Writes the bytes to a new file with a random 32-hex-digit name and a .dat extension in
        /// the Repository folder and returns the full path; a write failure propagates to the
        /// service caller.
        /// </summary>
        private string StoreFile(byte[] fileData)
        {
            string directory = this.GetInstanceFolder();
            string fileName = Guid.NewGuid().ToString("N") + ".dat";
            string fullPath = Path.Combine(directory, fileName);
            File.WriteAllBytes(fullPath, fileData);

            return fullPath;
        }

        /// <summary>
        /// Repository sits beside the assembly and is created on first use; CreateDirectory also
        /// creates any missing parent folders.
        /// </summary>
        private string GetInstanceFolder()
        {
            // directory for temp files
            string directory = Path.Combine(this.startupDirectory, "Repository");
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            return directory;
        }

        #region
        /// <summary>
        /// Holds the settings for one session and runs it. StartProcess identifies the devices on
        /// the calling thread. Then a bounded set of worker threads processes them one device per
        /// thread, appending CSV lines to OperationLog and setting Finished when all are done.
        /// </summary>
        private class SessionInfo
        {
            // action to be done for the certificate
            public enum Action
            { Import,
              Delete,
              Assign,
              Retrieve
            }

            // certificate type (device or root)
            public enum Certificate
            { Device,
              Root
            }

            /// <summary>
            /// The caller's array is held by reference; StartProcess fills null login fields in its
            /// elements in place.
            /// </summary>
            private CommunicationInfo[] commInfoList;
            /// <summary>
            /// Set by the worker that counts the last device; read by is_operation_finished through
            /// Finished.
            /// </summary>
            private bool finished;
            /// <summary>
            /// Every direct write in the class sets true and the public setter ORs, so once an
            /// error is recorded it stays recorded.
            /// </summary>
            private bool wasError;
            private string certificateFileName;
            /// <summary>
            /// Defaults to empty, which stays when the session was not started by
            /// import_device_certificate.
            /// </summary>
            private string certificatePassword = "";
            private string certificateSubject;
            private Protocol[] protocols;

            /// <summary>
            /// Volatile because the service thread sets it while worker threads read it before each
            /// device.
            /// </summary>
            private volatile bool isCanceled;

            private RootCertificate rootCertificates;
            private Certificate certificateType;
            private Action action;

            public bool IsCanceled
            {
                get { return isCanceled; }
                // The setter ignores its value: any assignment cancels, and nothing in the class
                // clears the flag again.
                set { isCanceled = true; }
            }

            // log of each operation
            private string operationLog = string.Empty;

            // processing threads
            private List<Thread> threads = new List<Thread>();

            // devices not yet proccessed
            private List<string> notProcessedDevices;

            // counter of the total number of devices
            private int totalNumber;

            // counter of the waiting devices
            private int waitingNumber;

            // counter of already proccessed devices
            private int processedNumber;

            // a number of the current active processing devices
            private int processingNumber;

            // name of the current operation
            private string operationName;

            // started operation time
            DateTime startOperTime;

            private ScepValue scepValue;
            private Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.PROXY_ACCOUNT_ENTRY accountEntry;

            private string caServerAddress;
            private string caChallengePassword;
            private string installationArea;

            private bool verifyServerCert;
            private bool isServerCertEmpty;
            private bool verifyDeviceCert;
            private bool isDeviceCertEmpty;
            private int timeout;
            private bool autoRenew;
            private bool isAutoRenewEmpty;
            private int renewalPeriod;
            private int autoCertVerLevel;
            private int checkInterval;
            private Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.SCEP_REVOCATION_CHECK_TYPE revocType;
            private bool isRevocTypeEmpty;

            private string proxyUsername;
            private string proxyPassword;

            private CsrValue csrValue;
            private string countryCode;
            private string state;
            private string localName;
            private string orgName;
            private string orgUnName;
            private string commonName;
            private string email;
            private CREATE_SELF_CERTIFICATE_KEY_LENGTH_TYPE keyLength;
            private SUBJECT_ALTERNATIVE_NAME_TYPE subjAltName;

            // from agent_certsetup.log
            internal static ILog logm = LogManager.GetLogger("agent_certsetup.log");

            // from agent.log
            internal static ILog log = LogManager.GetLogger("agent.log");

            public SessionInfo()
            {
            }

            // collection of device identifiers

            public CommunicationInfo[] CommInfoList
            {
                get { return this.commInfoList; }
                set { this.commInfoList = value; }
            }

            // flag telling whether session was finished or not

            public bool Finished
            {
                get { return this.finished; }
                set { this.finished = value; }
            }

            // message log for each session collecting all finished operation messages
            public string OperationLog
            {
                get { return this.operationLog; }
                set { this.operationLog = value; }
            }

            /// <summary>
            /// Appends under the session lock because workers finish concurrently; each message
            /// already carries its own line break.
            /// </summary>
            private void AddMessageToLog(string message)
            {
                lock (this)
                {
                    this.operationLog += message;
                }
            }

            // flag telling whether any error occured

            public bool WasError
            {
                get { return this.wasError; }
                // ORs the new value in, so assigning false leaves an earlier true in place.
                set { this.wasError |= value; }
            }

            // fileName for the certificate file

            public string CertificateFileName
            {
                get { return this.certificateFileName; }
                set { this.certificateFileName = value; }
            }

            // certificate file type to import

            public Certificate CertificateType
            {
                get { return this.certificateType; }
                set { this.certificateType = value; }
            }

            // selected action to be done with certificate

            public Action ActionType
            {
                get { return this.action; }
                set { this.action = value; }
            }

            // certificate file password

            public string CertificatePassword
            {
                get { return this.certificatePassword; }
                set { this.certificatePassword = value; }
            }

            // only for DELETE certificate : subject name

            public string CertificateSubject
            {
                get { return this.certificateSubject; }
                set { this.certificateSubject = value; }
            }

            public RootCertificate RootCertificates
            {
                get { return this.rootCertificates; }
                set { this.rootCertificates = value; }
            }

            public Protocol[] Protocols
            {
                get
                {
                    return this.protocols;
                }
                set
                {
                    this.protocols = value;
                }
            }

            public string CaServerAddress
            {
                get { return this.caServerAddress; }
                set { this.caServerAddress = value; }
            }

            public string CaChallengePassword
            {
                get { return this.caChallengePassword; }
                set { this.caChallengePassword = value; }
            }

            public string InstallationArea
            {
                get { return this.installationArea; }
                set { this.installationArea = value; }
            }

            public bool VerifyServerCert
            {
                get { return this.verifyServerCert; }
                set { this.verifyServerCert = value; }
            }

            public bool IsServerCertEmpty
            {
                get { return this.isServerCertEmpty; }
                set { this.isServerCertEmpty = value; }
            }

            public bool VerifyDeviceCert
            {
                get { return this.verifyDeviceCert; }
                set { this.verifyDeviceCert = value; }
            }

            public bool IsDeviceCertEmpty
            {
                get { return this.isDeviceCertEmpty; }
                set { this.isDeviceCertEmpty = value; }
            }

            public int Timeout
            {
                get { return this.timeout; }
                set { this.timeout = value; }
            }

            public bool AutoRenew
            {
                get { return this.autoRenew; }
                set { this.autoRenew = value; }
            }

            public bool IsAutoRenewEmpty
            {
                get { return this.isAutoRenewEmpty; }
                set { this.isAutoRenewEmpty = value; }
            }

            public int RenewalPeriod
            {
                get { return this.renewalPeriod; }
                set { this.renewalPeriod = value; }
            }

            public int AutoCertVerLevel
            {
                get { return this.autoCertVerLevel; }
                set { this.autoCertVerLevel = value; }
            }

            public int CheckInterval
            {
                get { return this.checkInterval; }
                set { this.checkInterval = value; }
            }

            public Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.SCEP_REVOCATION_CHECK_TYPE RevocType
            {
                get { return this.revocType; }
                set { this.revocType = value; }
            }

            public bool IsRevocTypeEmpty
            {
                get { return this.isRevocTypeEmpty; }
                set { this.isRevocTypeEmpty = value; }
            }

            public Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.PROXY_ACCOUNT_ENTRY AccountEntry
            {
                get { return this.accountEntry; }
                set { this.accountEntry = value; }
            }

            public string ProxyUsername
            {
                get { return this.proxyUsername; }
                set { this.proxyUsername = value; }
            }

            public string ProxyPassword
            {
                get { return this.proxyPassword; }
                set { this.proxyPassword = value; }
            }

            public string CountryCode
            {
                get { return this.countryCode; }
                set { this.countryCode = value; }
            }

            public string State
            {
                get { return this.state; }
                set { this.state = value; }
            }

            public string LocalName
            {
                get { return this.localName; }
                set { this.localName = value; }
            }

            public string OrgName
            {
                get { return this.orgName; }
                set { this.orgName = value; }
            }

            public string OrgUnName
            {
                get { return this.orgUnName; }
                set { this.orgUnName = value; }
            }

            public string CommonName
            {
                get { return this.commonName; }
                set { this.commonName = value; }
            }

            public string Email
            {
                get { return this.email; }
                set { this.email = value; }
            }

            public CREATE_SELF_CERTIFICATE_KEY_LENGTH_TYPE KeyLength
            {
                get { return this.keyLength; }
                set { this.keyLength = value; }
            }

            public SUBJECT_ALTERNATIVE_NAME_TYPE SubjAltName
            {
                get { return this.subjAltName; }
                set { this.subjAltName = value; }
            }

            /// <summary>
            /// Starts parallel processing of the session request.
            /// </summary>
            public void StartProcess()
            {
                // Any exception during identification or thread start-up is only logged here and
                // does not reach the service caller.
                try
                {
                    // ToString of the two enums gives text such as Delete Root certificate.
                    operationName = string.Format("{0} {1} certificate", ActionType, CertificateType);
                    DateTime startTime = DateTime.Now;
                    logm.Debug("START |Total Device info initialization started for " + this.commInfoList.Count() + " devices");

                    // initialize all requested devices
                    this.notProcessedDevices = new List<string>();

                    // Identification runs one device at a time on the caller's thread, before any
                    // worker starts.
                    foreach (var ci in commInfoList)
                    {
                        // Null login parameters and null login strings are replaced with empty
                        // values on the caller's objects before the device is added to the cache.
                        if (ci.LoginParams == null) ci.LoginParams = new LoginParams();
                        if (ci.LoginParams.CommandCenterPassword == null) ci.LoginParams.CommandCenterPassword = "";
                        if (ci.LoginParams.Login == null) ci.LoginParams.Login = "";
                        if (ci.LoginParams.Password == null) ci.LoginParams.Password = "";

                        // Returns the cache id for the device, or null when it could not be
                        // identified.
                        var deviceId = ServiceBaseHelper.AddDeviceToCache(ci, log);
                        if (deviceId == null)
                        {
                            // An unidentified device gets its CSV line here straight away, using
                            // the model, address and host the client sent, with the same reason
                            // text AddToLog uses for DeviceStatusError.
                            this.AddMessageToLog(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"", ci.AdditionalParams.BaseModelName, ci.IPAddress, ci.HostName, "Failed", "Device Status Error (Not connected)") + Environment.NewLine);
                            // A direct field write, so the session reports failure even if every
                            // identified device later succeeds.
                            this.wasError = true;

                            logm.Debug("INFO  |      Device " + ci.IPAddress + " is not identified");
                        }
                        else
                        {
                            // CorrectNull turns DBNull into null so the string cast does not
                            // throw; the model name is only logged.
                            string modelName = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "MODEL_NAME"));
                            logm.Debug("INFO  |      Device " + ci.IPAddress + " is identified as " + modelName);
                            this.notProcessedDevices.Add(deviceId);
                        }
                    }

                    TimeSpan spentTime = DateTime.Now - startTime;
                    logm.Debug("FINISH|Total Device info initialization ended. " + this.notProcessedDevices.Count + " devices were identified. Operation lasted " + spentTime);

                    // Only identified devices count toward completion. With none, the first
                    // TryToStartProcessingNextDevice call below finds the list empty and
                    // processedNumber equal to totalNumber at 0, and marks the session finished.
                    this.totalNumber = this.notProcessedDevices.Count;

                    this.waitingNumber = this.totalNumber;
                    this.processedNumber = 0;
                    // Read from the settings file on every session start; the default is 5.
                    int processingThreadNumber = GetProcessingThreadNumber();
                    logm.Debug("INFO  |Number of concurrently processing threads is " + processingThreadNumber);

                    logm.Debug("START |Total " + operationName + " started for " + this.waitingNumber + " devices");
                    this.startOperTime = DateTime.Now;
                    // Starts up to this many workers; each worker starts the next device when it
                    // ends, so at most this many run at once. Example: with 12 devices and 5
                    // threads, 5 start here, the other 7 start one by one as workers end, and the
                    // call after the 12th device is counted sets Finished.
                    for (int i = 0; i < processingThreadNumber; i++)
                    {
                        this.TryToStartProcessingNextDevice();
                    }
                }
                catch (Exception exc)
                {
                    log.Error("DeviceCertificateSetupService->StartProcess() Exception : ", exc);
                }
            }

            /// <summary>
            /// Tries to start another parallel thread for processing next device
            /// </summary>
            private void TryToStartProcessingNextDevice()
            {
                // The lock makes taking a device and checking the finish condition atomic with
                // respect to the workers' counter updates, which lock the same session object.
                lock (this)
                {
                    if (this.notProcessedDevices.Count > 0)
                    {
                        // there are devices to be processed -> start new thread
                        string deviceId = notProcessedDevices[0];
                        // Remove is by value and takes the first match, which is the entry just
                        // read at index 0.
                        notProcessedDevices.Remove(deviceId);

                        // A plain thread per device, started with the device id as its argument.
                        Thread processingThread = new Thread(this.ProcessOneDevice);
                        threads.Add(processingThread);
                        processingThread.Start(deviceId);
                    }
                    else
                    {
                        // no more devices to proccess
                        if (this.processedNumber == this.totalNumber)
                        {
                            // all requested devices were proccessed -> finish retrieving
                            this.finished = true;
                            TimeSpan spentTime = DateTime.Now - startOperTime;
                            logm.Debug("FINISH|Total " + operationName + " finished for " + this.processedNumber + " devices with common result " + !this.wasError + ". Operation lasted " + spentTime + ". Detailed result:\n" + this.OperationLog);

                            // delete file
                            try
                            {
                                // CertificateFileName is null for delete, assign and retrieve
                                // sessions; File.Delete then throws ArgumentNullException, which
                                // the empty catch absorbs along with any IO error.
                                File.Delete(CertificateFileName);
                            }
                            catch
                            {
                                // do nothing just prevent errors, because file deletion is not critical
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// IMPORT/DELETE certificate to/from device work function; updates all shared variables and adds results to the log
            /// </summary>
            private void ProcessOneDevice(object par)
            {
                // Declared outside the try so the id stays available to the later steps; an
                // exception anywhere below still reaches the finally that counts this device.
                string deviceId = null;
                // Resource lookups on this worker thread then follow the same culture used for
                // formatting.
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
                try
                {
                    // The thread argument is the id passed to Thread.Start; as gives null for
                    // anything else.
                    deviceId = par as string;

                    DateTime startTime = DateTime.Now;
                    log.Debug("DeviceCertificateSetupService->ProcessOneDevice() Start processing device ID: " + deviceId);

                    // These counters are shared with other workers and with
                    // TryToStartProcessingNextDevice, so they change only under the session lock.
                    lock (this)
                    {
                        this.waitingNumber--;
                        this.processingNumber++;
                    }

                    // defaults
                    CertificateSetupController.Result result = CertificateSetupController.Result.FAILURE;
                    CertificateSetupController.Reason reason = CertificateSetupController.Reason.Unknown;

                    // Cancellation is checked once, before any device contact; a device already
                    // past this point is not interrupted.
                    if (!IsCanceled)
                    {
                        try
                        {
                            // Starts as FAILURE with reason Unknown, which is what remains for
                            // root Assign and Retrieve, because no case there assigns a result.
                            CertificateSetupController.OperationResult operationResult = new CertificateSetupController.OperationResult(CertificateSetupController.Result.FAILURE, CertificateSetupController.Reason.Unknown);

                            // Connection details come from the device cache filled during
                            // StartProcess.
                            ConnectionInfo ci = DeviceConnection.Instance.GetPrimaryConnection(deviceId);
                            logm.Debug("START |      " + operationName + " started for " + ci.IpAddress + ":" + ci.ModelName);

                            log.Debug("DeviceCertificateSetupService->ProcessOneDevice() Start processing IP: " + ci.IpAddress);

                            // User access login and password and the Command Center administrator
                            // password all come from the cached connection, not from the session.
                            CommunicationSettings commSettings = new CommunicationSettings()
                            {
                                DeviceId = deviceId,
                                IpAddress = ci.IpAddress,
                                LoginUserName = ci.Login.UserAccessLogin,
                                Password = ci.Login.UserAccessPassword,
                                CommandCenterAdministratorPassword = ci.Settings.CommandCenterPassword
                            };
                            string modelName = DeviceInfoMemoryDB.GetCorrectModelName(deviceId);
                            // IsCCRX is true when the model's HTTP URL list is exactly the single
                            // entry [MISSING]; see IsCCPasswordNotSupported.
                            commSettings.IsCCRX = IsCCPasswordNotSupported(modelName);
                            commSettings.BasedModelName = modelName;
                            // HTTPS is switched off for the controller; the adaptor parameters
                            // come from the cached connection.
                            commSettings.UseHttps = false;
                            commSettings.AdaptorParams = ci.GetAdaptorParams();
                            // The factory picks a controller for the model; null means none fits,
                            // and the throw below lands in the catch as a failure with reason
                            // Unknown.
                            ICertificateController certificateController = CertificateControllerFactory.GetCertificateController(commSettings);

                            if (certificateController == null)
                            {
                                log.Error(string.Format("Certificate setup not supported for the Model {0}", modelName));
                                throw new NotSupportedException(string.Format("Certificate setup not supported for the Model {0}", modelName));
                            }

                            // point of actual certificate operation
                            switch (CertificateType)
                            {
                                case SessionInfo.Certificate.Device:
                                    switch (ActionType)
                                    {
                                        case Action.Import:
                                            // Every requested protocol is translated through
                                            // protocolsMap; a null Protocols array or a value
                                            // missing from the map throws here and the device
                                            // fails with reason Unknown.
                                            List<ASSIGNMENT_PROTOCOL_TYPE> importProtocols = Protocols.Select(prot => protocolsMap[prot]).ToList();
                                            // add HTTPS_Client if none other was specified
                                            if (!importProtocols.Any())
                                            {
                                                importProtocols = new List<ASSIGNMENT_PROTOCOL_TYPE>();
                                                importProtocols.Add(ASSIGNMENT_PROTOCOL_TYPE.HTTPS_Client);
                                            }
                                            // Reads the stored file by path, so it must still
                                            // exist; it is deleted only after every device has
                                            // been counted.
                                            operationResult = certificateController.ImportDeviceCertificate(CertificateFileName, CertificatePassword, importProtocols);
                                            break;
                                        case Action.Delete:
                                            operationResult = certificateController.DeleteDevicCertificate(CertificateSubject);
                                            break;
                                        case Action.Assign:
                                            List<ASSIGNMENT_PROTOCOL_TYPE> assignProtocols = Protocols.Select(prot => protocolsMap[prot]).ToList();
                                            // add HTTPS_Client if none other was specified
                                            if (!assignProtocols.Any())
                                            {
                                                assignProtocols = new List<ASSIGNMENT_PROTOCOL_TYPE>();
                                                assignProtocols.Add(ASSIGNMENT_PROTOCOL_TYPE.HTTPS_Client);
                                            }
                                            // Binds the existing certificate found by subject to
                                            // the translated protocols; no file is involved.
                                            operationResult = certificateController.AssignCertificateToProtocols(CertificateSubject, assignProtocols);
                                            break;
                                        case Action.Retrieve:
                                            log.Debug("[DeviceCertificateSetupService] Retrieve certificate via SCEP");

                                            // Fresh value objects for each device, so concurrent
                                            // workers never share them; they are filled from the
                                            // session's retrieve settings.
                                            ScepValue scepVal = new ScepValue();
                                            CsrValue csrVal = new CsrValue();
                                            Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.PROXY_ACCOUNT_ENTRY proxyAccEntry = new Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.PROXY_ACCOUNT_ENTRY();

                                            log.Debug("[DeviceCertificateSetupService] INSTALLATION AREA: " + InstallationArea);

                                            // Only four texts are recognised, compared
                                            // case-insensitively; any other text leaves both
                                            // InstallationArea values as their constructors set
                                            // them, and a null text throws and fails the device.
                                            if (InstallationArea.Equals("Device certificate 2", StringComparison.OrdinalIgnoreCase))
                                            {
                                                scepVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_2;
                                                csrVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_2;
                                            }
                                            else if (InstallationArea.Equals("Device certificate 3", StringComparison.OrdinalIgnoreCase))
                                            {
                                                scepVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_3;
                                                csrVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_3;
                                            }
                                            else if (InstallationArea.Equals("Device certificate 4", StringComparison.OrdinalIgnoreCase))
                                            {
                                                scepVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_4;
                                                csrVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_4;
                                            }
                                            else if (InstallationArea.Equals("Device certificate 5",  StringComparison.OrdinalIgnoreCase))
                                            {
                                                scepVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_5;
                                                csrVal.InstallationArea = DEVICE_CERTIFICATE_INSTALLATION_AREA_TYPE.Device_certificate_5;
                                            }

                                            // These values are copied whatever they are; the
                                            // Specified flags set below decide which of them count
                                            // as supplied.
                                            scepVal.CaServerAddress = CaServerAddress;
                                            scepVal.CaChallengePassword = CaChallengePassword;
                                            scepVal.VerifyServerCert = VerifyServerCert;
                                            scepVal.VerifyDeviceCert = VerifyDeviceCert;
                                            scepVal.Timeout = Timeout;
                                            scepVal.AutoRenew = AutoRenew;
                                            scepVal.RenewalPeriod = RenewalPeriod;
                                            scepVal.AutoCertVerLevel = AutoCertVerLevel;
                                            scepVal.CheckInterval = CheckInterval;
                                            scepVal.RevocType = RevocType;

                                            // Proxy credentials travel in a separate account entry
                                            // attached to the SCEP values below.
                                            proxyAccEntry.user_name = ProxyUsername;
                                            proxyAccEntry.password = ProxyPassword;

                                            // The isXxxEmpty flags from the caller suppress the
                                            // matching Specified flag, so a false that was never
                                            // supplied differs from a false that was.
                                            if (!IsServerCertEmpty)
                                            {
                                                scepVal.VerifyServerCertSpecified = true;
                                            }
                                            if (!IsDeviceCertEmpty)
                                            {
                                                scepVal.VerifyDeviceCertSpecified = true;
                                            }
                                            if (!IsAutoRenewEmpty)
                                            {
                                                scepVal.AutoRenewSpecified = true;
                                            }
                                            if (!IsRevocTypeEmpty)
                                            {
                                                scepVal.RevocTypeSpecified = true;
                                            }
                                            // For the int settings zero means not supplied:
                                            // Timeout 0 leaves TimeoutSpecified untouched, while
                                            // Timeout 30 marks it specified.
                                            if (scepVal.Timeout != 0)
                                            {
                                                scepVal.TimeoutSpecified = true;
                                            }
                                            if (scepVal.RenewalPeriod != 0)
                                            {
                                                scepVal.RenewalPeriodSpecified = true;
                                            }
                                            if (scepVal.CheckInterval != 0)
                                            {
                                                scepVal.CheckIntervalSpecified = true;
                                            }
                                            if (scepVal.AutoCertVerLevel != 0)
                                            {
                                                scepVal.AutoCertVerLevelSpecified = true;
                                            }

                                            scepVal.AccountEntry = proxyAccEntry;

                                            // SCEP settings are written to the device first, and
                                            // enrollment is requested afterwards.
                                            operationResult = certificateController.SetScepValuesToDevice(scepVal);

                                            // This result is only logged; operationResult is
                                            // reassigned by the enrollment call below, so the
                                            // device's outcome follows the enrollment.
                                            log.Debug("[DeviceCertificateSetupService] SetScepValuesToDevice RESULT: " + operationResult.Result + " | REASON: " + operationResult.Reason);

                                            // Certificate request subject fields, key length and
                                            // alternative name type go into the CSR values used
                                            // for enrollment.
                                            csrVal.CountryCode = CountryCode;
                                            csrVal.State = State;
                                            csrVal.LocalName = LocalName;
                                            csrVal.OrgName = OrgName;
                                            csrVal.OrgUnName = OrgUnName;
                                            csrVal.CommonName = CommonName;
                                            csrVal.Email = Email;
                                            csrVal.KeyLength = KeyLength;
                                            csrVal.SubjAltName = SubjAltName;

                                            operationResult = certificateController.EnrollCertificate(csrVal);

                                            log.Debug("[DeviceCertificateSetupService] EnrollCertificate RESULT: " + operationResult.Result + " | REASON: " + operationResult.Reason);
                                            break;
                                    }
                                    break;
                                case SessionInfo.Certificate.Root:
                                    switch (ActionType)
                                    {
                                        case Action.Import:
                                            operationResult = certificateController.ImportRootCertificate(CertificateFileName);
                                            break;
                                        case Action.Delete:
                                            operationResult = certificateController.DeleteRootCertificate(CertificateSubject);
                                            break;
                                        case Action.Assign:
                                            // Nothing is sent to the device, so operationResult
                                            // keeps its initial failure and the device is logged
                                            // as Failed with Unknown error.
                                            log.Debug("DeviceCertificateSetupService->ProcessOneDevice(): Assign action is not supported for the Root certificates");
                                            break;
                                        case Action.Retrieve:
                                            log.Debug("DeviceCertificateSetupService->ProcessOneDevice(): Retrieve action is not supported for the Root certificates");
                                            break;
                                    }
                                    break;
                            }

                            log.Debug("DeviceCertificateSetupService->ProcessOneDevice() Result = " + operationResult.Result + " Reason = " + operationResult.Reason);

                            // Only SUCCESS counts; any other result keeps the controller's reason
                            // and marks the session as having an error.
                            if (operationResult.Result == CertificateSetupController.Result.SUCCESS)
                            {
                                result = CertificateSetupController.Result.SUCCESS;
                                reason = CertificateSetupController.Reason.None;
                            }
                            else
                            {
                                result = CertificateSetupController.Result.FAILURE;
                                reason = operationResult.Reason;
                                this.wasError = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Exceptions from the connection lookup, the factory, protocol
                            // translation or the controller all end here as a failed device.
                            log.Debug("DeviceCertificateSetupService->ProcessOneDevice() (0) Exception catch  : ", ex);
                            reason = Fenvevo.Device.Controllers.CertificateSetupController.Reason.Unknown;
                            result = Fenvevo.Device.Controllers.CertificateSetupController.Result.FAILURE;
                            this.wasError = true;

                            // Network-level failures are reported as the device not being
                            // reachable.
                            if (ex is ProtocolViolationException || ex is WebException)
                            {
                                reason = Fenvevo.Device.Controllers.CertificateSetupController.Reason.DeviceStatusError;
                            }
                            // A controller exception that carries its own result overrides the
                            // reason with that result's reason; the result stays FAILURE.
                            if (ex is CertificateControllerException)
                            {
                                CertificateControllerException certificateException = ex as CertificateControllerException;
                                if (certificateException != null && certificateException.OperationResult != null)
                                {
                                    reason = certificateException.OperationResult.Reason;
                                }
                            }
                        }
                    }
                    else
                    {
                        // A cancelled device is logged with the Cancelled reason and result text
                        // Failed, since AddToLog treats everything other than SUCCESS as failed.
                        reason = Fenvevo.Device.Controllers.CertificateSetupController.Reason.Cancelled;
                        result = Fenvevo.Device.Controllers.CertificateSetupController.Result.CANCELED;
                        // Through the OR setter this leaves any earlier error in place; a
                        // cancelled device by itself does not make the session fail.
                        this.WasError = false;
                    }

                    // add result to the session log
                    this.AddToLog(deviceId, result, reason, startTime);
                }
                catch (Exception exc)
                {
                    // Reached when something outside the per-device try fails, for example while
                    // building the log line; the device then has no CSV line but is still counted.
                    this.wasError = true;
                    log.Error("DeviceCertificateSetupService->ProcessOneDevice() {1} Exception catch  : ", exc);
                }
                finally
                {
                    // Runs on every path, so each device taken from the list is counted once and
                    // the finish condition can be met; after the lock is released the worker tries
                    // to start the next device.
                    lock (this)
                    {
                        this.threads.Remove(Thread.CurrentThread);
                        this.processedNumber++;
                        this.processingNumber--;
                    }
                }

                // try to start processing next device
                this.TryToStartProcessingNextDevice();

                log.Debug("DeviceCertificateSetupService->ProcessOneDevice()  ended ");
            }

            /// <summary>
            /// Adds the result information to the operation log.
            /// </summary>
            /// <param name="deviceId">a device identifier</param>
            /// <param name="result">whether retrieving was successfull or not</param>
            /// <param name="reason">a reason in a case of failure</param>
            /// <param name="startTime">the start time of this operation</param>
            private void AddToLog(string deviceId, CertificateSetupController.Result result, CertificateSetupController.Reason reason, DateTime startTime)
            {
                string resultMessage;
                // Turns the outcome into the result field: Success only for SUCCESS, Failed
                // otherwise, including CANCELED.
                if (result == CertificateSetupController.Result.SUCCESS)
                {
                    resultMessage = "Success";
                }
                else
                {
                    resultMessage = "Failed";
                }

                // Reasons without a case below, such as None after a success, leave the reason
                // field empty.
                string reasonMessage = "";
                switch (reason)
                {
                    case CertificateSetupController.Reason.FileAccessError:
                        reasonMessage = "File access error";
                        break;

                    case CertificateSetupController.Reason.AuthenticationFailure:
                        reasonMessage = "Authentication error";
                        break;

                    case CertificateSetupController.Reason.DeviceStatusError:
                        reasonMessage = "Device Status Error (Not connected)";
                        break;

                    case CertificateSetupController.Reason.MaxCertAmount:
                        reasonMessage = "Reaches maximum number of certificates";
                        break;

                    case CertificateSetupController.Reason.NotFound:
                        reasonMessage = "Certificate is not found";
                        break;

                    case CertificateSetupController.Reason.Unknown:
                        reasonMessage = "Unknown error";
                        break;

                    case CertificateSetupController.Reason.Cancelled:
                        reasonMessage = "Cancelled on the way";
                        break;

                    case CertificateSetupController.Reason.InvalidOrExistCertificate:
                        reasonMessage = "Invalid certificate error or already exists on device";
                        break;

                    case CertificateSetupController.Reason.InvalidPasswordError:
                        reasonMessage = "Invalid password error";
                        break;

                    case CertificateSetupController.Reason.Failed_to_send_data_with_HTTPS:
                        reasonMessage = "Failed to send data with HTTPS";
                        break;

                    case CertificateSetupController.Reason.Failed_to_send_data_with_WSD:
                        reasonMessage = "Failed to send data with Enhanced WSD over SSL.";
                        break;
                }

                // converts to understandable view
                string modelName = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "MODEL_NAME"));
                // Model, address and host are read back from the device cache; CorrectNull maps
                // DBNull to null, and string.Format writes a null value as an empty field.
                string ipAddress = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "IP_ADDRESS"));
                string hostName = (string)CorrectNull(DeviceInfoMemoryDB.GetPropertyByColumnName(deviceId, "HOST_NAME"));

                {
                    // Each line has five quoted fields: model, IP address, host name, Success or
                    // Failed, and the reason text; the values are inserted as they are.
                    this.AddMessageToLog(string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\"", modelName, ipAddress, hostName, resultMessage, reasonMessage) + Environment.NewLine);
                    // Elapsed time covers the whole device from the worker's start and goes only
                    // to the certificate setup log.
                    TimeSpan spentTime = DateTime.Now - startTime;
                    logm.Debug("FINISH|      " + operationName + " finished for " + ipAddress + ":" + modelName + " with result \"" + resultMessage + "\" and reason \"" + reasonMessage + "\". Operation lasted " + spentTime);
                }
            }

            /// <summary>
            /// Cache cells can hold DBNull, which cannot be cast to string; mapping it to null lets
            /// the callers' string casts succeed.
            /// </summary>
            private static object CorrectNull(object obj)
            {
                if (obj is DBNull)
                {
                    return null;
                }
                return obj;
            }

            private static bool IsCCPasswordNotSupported(string modelName)
            {
                string[] strVal = GetAllHttpUrls(modelName);
                // True only when the URL list has exactly one entry equal to [MISSING]; a null
                // list or any other content gives false.
                if (strVal != null && (strVal.Length == 1 && strVal[0] == "[MISSING]"))
                {
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Asks the model's device controller for a property and returns its vector value as a
            /// string array, or null when the request failed, returned nothing or returned no
            /// entries.
            /// </summary>
            private static string[] GetAllHttpUrls(string modelName)
            {
                IDeviceController devCont = DeviceController.GetController(modelName, null);
                // The property is requested with no extra argument; its number is passed as given.
                RequestResult reqResult = (RequestResult)devCont.GetProperty(2104355, null);
                log.Debug("GetAllHttpUrls(): reqResult.ErrorString = " + (reqResult == null ? null : reqResult.ErrorString));
                if (reqResult != null && !reqResult.isError() && reqResult.VectorValue != null && reqResult.VectorValue.Count > 0)
                {
                    // Type.GetType on System.String is typeof(string), so ToArray yields an array
                    // that can be cast to string[].
                    return (string[])reqResult.VectorValue.ToArray(Type.GetType("System.String"));
                }
                else
                {
                    log.Debug("GetAllHttpUrls(): (!reqResult.isError() && reqResult.VectorValue != null && reqResult.VectorValue.Count > 0) == false");
                    log.Debug("GetAllHttpUrls(): Result = Empty.");
                    return null;
                }
            }

            /// <summary>
            /// Gives a maximum number of threads allowed to be processed concurrently.
            /// </summary>
            private static int GetProcessingThreadNumber()
            {
                // Default used when the config file is missing, has no matching element, or cannot
                // be read or parsed.
                int processingThreadNumber = 5;
                try
                {
                    FileInfo execFileInfo = new FileInfo(Assembly.GetExecutingAssembly().Location);
                    // The settings file is looked up in a conf folder beside the assembly.
                    FileInfo configFile = new FileInfo(Path.Combine(execFileInfo.Directory.FullName, "conf\\DeviceServiceSettings.xml"));
                    if (configFile.Exists == false)
                    {
                        log.Debug("DeviceCertificateSetupService->GetProcessingThreadNumber() Cannnot find config file. Using default values.");
                    }
                    else
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(configFile.FullName);
                        // Only the first matching element counts; the loop breaks after it.
                        foreach (XmlNode node in doc.SelectNodes("/DeviceServiceSettings/DeviceCertificateSetupService"))
                        {
                            // Example: processingThreadNumber="8" gives 8 concurrent workers. A
                            // missing attribute throws a NullReferenceException and a non-integer
                            // value a FormatException; both reach the catch below and the default
                            // 5 remains.
                            processingThreadNumber = int.Parse(node.Attributes["processingThreadNumber"].Value);
                            break;
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Errors are logged and never rethrown, so StartProcess always receives a
                    // number.
                    log.Error("DeviceCertificateSetupService->GetProcessingThreadNumber() Exception", exc);
                }
                log.Debug("DeviceCertificateSetupService->GetProcessingThreadNumber() returning " + processingThreadNumber);
                return processingThreadNumber;
            }
        }
        #endregion
    }
}
