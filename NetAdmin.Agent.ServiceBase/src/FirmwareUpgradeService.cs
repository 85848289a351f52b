/*
 * Exposes firmware upgrade operations to remote callers over WCF. It downloads firmware and
 * certificate files into a local repository folder, serves them through an HTTP server agent,
 * pushes files or commands to devices over FTP and TCP, starts native firmware upgrades and checks
 * file signatures. Instances are per session, but the HTTP server agent, the device communicator,
 * the repository path and the two upgrade tables are static, so every session shares them; the
 * constructor sets them up lazily. upgrade_device stores a status under a string ID and returns
 * that ID, fwController_FinishReport later overwrites the status from the controller's callback,
 * and callers poll get_upgrade_status with the ID. Each caller-supplied file name, except the one
 * given to verify_signature, goes through GetRepositoryFilePath, which rejects paths that resolve
 * outside the repository.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using log4net;

using Fenvevo.Device.Controllers.FirmwareController;
using Fenvevo.Device.Controllers.FirmwareController.HttpServer;
using Fenvevo.Device.Controllers.FirmwareController.DeviceCommunicator;

using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Adaptors.Tcp;
using Fenvevo.Core.Adaptors.Ftp;
using Fenvevo.Core.Adaptors.Soap;
using Fenvevo.Device.Controllers.LoginController;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.Device.Controllers.DeviceController.Session;

using Fenvevo.Device.Applications.CommonDeviceProperties;
using System.ServiceModel;

namespace NetAdmin.Agent.ServiceBase
{
    /// <summary>
    /// PerSession gives each client session its own instance, but the fields below are static and
    /// outlive any one session.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public class FirmwareUpgradeService : IFirmwareUpgradeService
    {
        internal static ILog log = LogManager.GetLogger("agent.log");

        // do not statically initialize http server, but initialize upon when needed!
        private static IHttpServerAgent agentHttpServer = null;

        /// <summary>
        /// Empty until SetFirmwaresFQNPath runs. Once set, it ends with a directory separator,
        /// because the relative part below ends with one; the plain string concatenations in
        /// GetRepositoryFilePath and ClearSkipOnFile depend on that trailing separator.
        /// </summary>
        private static string FIRMWARES_FQN_PATH = "";
        private static string FIRMWARES_RELATIVE_PATH = @"firmwares\repository\";

        /// <summary>
        /// Carries the TCP and FTP traffic for send_prescribe_command, get_prescribe_result and
        /// ftp_put_file.
        /// </summary>
        private static IDeviceCommunicator agentDeviceCommunicator = null;

        // ネイティブFW更新用
        static readonly Dictionary<string, UpgradeStatus> upgradeStatuses = new Dictionary<string, UpgradeStatus>();
        /// <summary>
        /// Both tables are keyed by the upgrade ID string that upgrade_device returns. Every access
        /// locks the dictionary itself, because the finish callback can run on a thread other than
        /// the WCF call that started the upgrade.
        /// </summary>
        static readonly Dictionary<string, IFirmwareController> upgradeControllers = new Dictionary<string, IFirmwareController>();

        /// <summary>
        /// Each new session instance fills any static member that is still unset, so only the first
        /// construction after start-up does the real work.
        /// </summary>
        public FirmwareUpgradeService()
        {
            // Exceptions are logged and swallowed, so a failed factory call leaves its field null
            // and the service is still created; later calls that use that field then fail on the
            // null reference.
            try
            {
                if (agentHttpServer == null)
                {
                    agentHttpServer = HttpServerAgentFactory.GetHttpServerAgent();
                    log.Info("Got agentHttpServer = " + agentHttpServer);
                }

                if (agentDeviceCommunicator == null)
                {
                    agentDeviceCommunicator = DeviceCommunicatorFactory.GetDeviceAccessor();
                    log.Info("Got agentDeviceCommunicator = " + agentDeviceCommunicator);
                }

                if (FIRMWARES_FQN_PATH.Length == 0)
                {
                    SetFirmwaresFQNPath();
                }
            }
            catch (Exception ex)
            {
                log.Error("ServiceBase.FirmwareUpgradeService().Exception.Message: " + ex.Message);
                log.Error("ServiceBase.FirmwareUpgradeService().Exception.StackTrace: " + ex.StackTrace);
            }
        }

        public void start_http_server(string targetIP)
        {
            // IPAddress.Parse throws FormatException when targetIP is not a valid address, before
            // the server is touched.
            agentHttpServer.StartServer(IPAddress.Parse(targetIP));
        }

        public void stop_http_server()
        {
            agentHttpServer.StopServer();
        }

        public string get_server_url()
        {
            return agentHttpServer.GetServerUrl();
        }

        public string get_server_file_path(string masterFile)
        {
            // The name is first resolved inside the repository, so a name that escapes it throws
            // ArgumentException here. The existence check is only logged; a missing file does not
            // stop the call.
            string firmwareFilePath = GetRepositoryFilePath(masterFile);
            log.Debug("FirmwareUpgradeService: get_server_file_path: firmwareFilePath: " + firmwareFilePath);
            log.Debug("FirmwareUpgradeService: get_server_file_path: firmwareFilePath: Exist: " + File.Exists(firmwareFilePath));

            return agentHttpServer.GetServerFilePath(firmwareFilePath);
        }

        public void download_files(string files, string url)
        {
            log.Info("FirmwareUpgradeService: download_files: " + files + " from " + url);
            // Any skip marker file left in the repository is removed before new files arrive.
            ClearSkipOnFile();

            // files is a colon-separated list, and each name is appended to url as given. For
            // example, files "a.bin:b.bin" with base U fetches U + "a.bin" and then U + "b.bin".
            // The downloads run one after another, and an exception on one stops the rest.
            string[] fileArray = files.Split(':');
            foreach (string file in fileArray)
            {
                DownloadFile(file, (url + file));
            }
        }

        public void download_cert_files(string files, string url)
        {
            log.Info("FirmwareUpgradeService: download_cert_files: " + files + " from " + url);
            ClearSkipOnFile();

            string[] fileArray = files.Split(':');
            foreach (string file in fileArray)
            {
                DownloadCertFile(file, (url + file));
            }
        }

        public void send_prescribe_command(string tcpParams, string command)
        {
            // tcpParams has the form host:port:timeout and is parsed by makeTCPparams.
            TcpParams tcp = makeTCPparams(tcpParams);
            agentDeviceCommunicator.TcpWriteData(tcp, command);
        }

        public string get_prescribe_result(string tcpParams)
        {
            TcpParams tcp = makeTCPparams(tcpParams);
            // This reads whatever the device sends back on the same TCP settings and returns only
            // its Data text.
            ResponseData response = agentDeviceCommunicator.TcpReadData(tcp);
            return response.Data;
        }

        public string ftp_put_file(string ftpParams, string filePath)
        {
            log.Debug("FirmwareUpgradeService: ftp_put_file called.");
            log.Debug("FirmwareUpgradeService: ftp_put_file ftpParams: " + ftpParams);
            log.Debug("FirmwareUpgradeService: ftp_put_file filePath: " + filePath);
            string message = "";
            int result;
            // The local source is read from the repository, and the device-side target name is the
            // same relative name with "flash\" in front of it.
            string fileFQN = GetRepositoryFilePath(filePath);

            FtpParams ftp = makeFTPparams(ftpParams);
            byte[] rawBytes = GetRawBytes(fileFQN);
            result = agentDeviceCommunicator.FtpPutFile(ftp, rawBytes, "flash\\" + filePath);

            // The communicator's integer code becomes a message: 0 is "OK", 1 unknown error, 2
            // authentication error, 3 time out. Any other code leaves the message empty.
            if (result == 2)
            {
                message = "Authantication error";
            }
            else if (result == 3)
            {
                message = "Time out error";
            }
            else if (result == 1)
            {
                message = "Unknown error";
            }
            else if (result == 0)
            {
                message = "OK";
            }
            log.Debug("FirmwareUpgradeService: ftp_put_file result: " + message);

            return message;
        }

        /// <summary>
        /// Finish callback attached by upgrade_device. The key is built from target.GetHashCode()
        /// exactly as upgrade_device builds upgradeId, so the two match when the controller reports
        /// the same target object.
        /// </summary>
        private static void fwController_FinishReport(Firmware firmware, UpgradeTarget target, UpgradeResult result)
        {
            string key = target.GetHashCode().ToString();

            log.DebugFormat("fwController_FinishReport() started, upgradeId is {0}", key);

            // A null result means a manual update, and nothing is recorded. The controller also
            // stays in upgradeControllers with its handlers attached.
            if( result == null )
            {
                // 手動更新のときは何もしない
                return;
            }

            // Result 0 is the only success. Any other value starts as CannotWriteFirmwareError,
            // and the message tests below may override it.
            if (result.Result == 0)
            {
                lock (upgradeStatuses)
                {
                    upgradeStatuses[key] = UpgradeStatus.Success;
                }
            }
            else
            {
                // With no message, the generic write error stands, and the method returns before
                // the cleanup block at the end.
                if (string.IsNullOrEmpty(result.Message))
                {
                    lock (upgradeStatuses)
                    {
                        upgradeStatuses[key] = UpgradeStatus.CannotWriteFirmwareError;
                    }
                    return;
                }

                lock (upgradeStatuses)
                {
                    upgradeStatuses[key] = UpgradeStatus.CannotWriteFirmwareError;
                }

                // The messages are compared with their localized forms, so these match only when
                // the controller reports text in the agent's current language. The checks are
                // independent, and a later match overwrites an earlier one.
                if (result.Message.Equals(LocalizeManager.GetLocalized("No Response")))
                {
                    lock (upgradeStatuses)
                    {
                        upgradeStatuses[key] = UpgradeStatus.NoResponseError;
                    }
                }

                if (result.Message.Equals(LocalizeManager.GetLocalized("Unknown Error")))
                {
                    lock (upgradeStatuses)
                    {
                        upgradeStatuses[key] = UpgradeStatus.UnknownError;
                    }
                }

                if (result.Message.Equals(LocalizeManager.GetLocalized("Authentication failed")))
                {
                    lock (upgradeStatuses)
                    {
                        upgradeStatuses[key] = UpgradeStatus.AuthenticationError;
                    }
                }

                // This is a prefix match, because a device status error message can carry extra
                // detail after the localized prefix.
                if (result.Message.StartsWith(LocalizeManager.GetLocalized("Device status error")))
                {
                    lock (upgradeStatuses)
                    {
                        upgradeStatuses[key] = UpgradeStatus.DeviceStatusError;
                    }
                }

            }

            // Cleanup detaches both handlers and forgets the controller, so a controller gets at
            // most one finish report handled here. A key that is already missing just returns.
            lock (upgradeControllers)
            {
                if (!upgradeControllers.ContainsKey(key))
                {
                    return;
                }

                upgradeControllers[key].ProgressReport -= new Fenvevo.Device.Controllers.FirmwareController.FirmwareController.ProgressEventHandler(fwController_ProgressReport);
                upgradeControllers[key].FinishReport -= new Fenvevo.Device.Controllers.FirmwareController.FirmwareController.FinishEventHandler(fwController_FinishReport);

                upgradeControllers.Remove(key);
            }
        }

        /// <summary>
        /// Only logs progress; the percentage is never stored, so get_upgrade_status reports a
        /// state, not a percentage.
        /// </summary>
        private static void fwController_ProgressReport(Firmware firmware, UpgradeTarget target, UpgradeProgress message)
        {
            string key = target.GetHashCode().ToString();

            log.DebugFormat("fwController_ProgressReport() started, upgradeId is {0}", key);
            log.DebugFormat("fwController_ProgressReport() message is {0}% {1}", message.Percentage, message.Message);
        }

        /// <summary>
        /// An ID that was never issued, or that belongs to a service process that has since
        /// restarted, returns NotAvailable rather than throwing.
        /// </summary>
        public UpgradeStatus get_upgrade_status(string upgradeID)
        {
            lock (upgradeStatuses)
            {
                if (upgradeStatuses.ContainsKey(upgradeID))
                {
                    return upgradeStatuses[upgradeID];
                }

            }
            return UpgradeStatus.NotAvailable;
        }

        private byte[] GetRawBytes(string file)
        {
            return File.ReadAllBytes(file);
        }

        private void SetFirmwaresFQNPath()
        {
            string programDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // The path is rooted in the machine-wide application data folder, so every user and
            // session shares one repository.
            FIRMWARES_FQN_PATH = Path.Combine(Path.Combine(programDataPath, "GARVEZO"), FIRMWARES_RELATIVE_PATH);

            log.Info("FirmwareUpgradeService: SetFirmwaresFQNPath: " + FIRMWARES_FQN_PATH);

            // CreateDirectory does nothing when the folder already exists, so calling this again
            // is harmless.
            Directory.CreateDirectory(FIRMWARES_FQN_PATH);
        }

        private TcpParams makeTCPparams(string tcpParams)
        {
            String[] splittedTcpParams = tcpParams.Split(':');
            TcpParams tcp = new TcpParams(splittedTcpParams[0]);
            tcp.Port = Int32.Parse(splittedTcpParams[1]);
            tcp.Timeout = Int32.Parse(splittedTcpParams[2]);
            return tcp;
        }

        private FtpParams makeFTPparams(string ftpParams)
        {
            String[] splittedFtpParams = ftpParams.Split(':');
            FtpParams ftp = new FtpParams(splittedFtpParams[0]);
            ftp.Port = Int32.Parse(splittedFtpParams[1]);
            ftp.Timeout = Int32.Parse(splittedFtpParams[2]);
            // Credentials are taken only when there are exactly five parts,
            // host:port:timeout:user:pass. Four parts, or more than five, leave User and Pass
            // unset.
            if (splittedFtpParams.Length == 5)
            {
                ftp.User = splittedFtpParams[3];
                ftp.Pass = splittedFtpParams[4];
            }
            return ftp;
        }

        private static string GetRepositoryFilePath(string file)
        {
            // With no repository path set, the base is the current directory, so names then
            // resolve against the process working directory.
            string basePath = Path.GetFullPath(FIRMWARES_FQN_PATH.Length == 0 ? "." : FIRMWARES_FQN_PATH);
            // The trailing separator keeps a sibling folder whose name starts with the same text
            // from passing the prefix test below.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            // GetFullPath collapses ".." segments before the check. For example, a repository
            // ending in "firmwares\repository\" and a file "..\x.bin" resolve to
            // "...\firmwares\x.bin". That no longer starts with the base, so it throws;
            // "sub\x.bin" stays inside and is returned.
            string fullPath = Path.GetFullPath(FIRMWARES_FQN_PATH + file);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("File is outside of the firmware repository: " + file);
            }
            return fullPath;
        }

        private void DownloadFile(string file, string url)
        {
            string fileFQN = GetRepositoryFilePath(file);
            log.Info("FirmwareUpgradeService: DownloadFile: " + url + " into " + fileFQN);

            // The response is requested before the local file is opened, so an unreachable URL
            // throws without creating or truncating the target file.
            Stream responseStream = WebRequest.Create(url).GetResponse().GetResponseStream();
            FileStream writeStream = null;

            try
            {
                // FileMode.Create overwrites an existing file of the same name. If the copy fails
                // partway, a truncated file is left behind.
                writeStream = new FileStream(fileFQN, FileMode.Create, FileAccess.Write);
                ReadWriteStream(responseStream, writeStream);
            }
            finally
            {
                // Each close is wrapped on its own, so a failure closing one stream, or the null
                // writeStream when opening failed, does not prevent closing the other or hide the
                // original exception.
                try { responseStream.Close(); }
                catch { }
                try { writeStream.Close(); }
                catch { }
            }
        }

        private void DownloadCertFile(string file, string url)
        {
            string fileFQN = GetRepositoryFilePath(file);

            log.Info("FirmwareUpgradeService: DownloadFile: " + url + " into " + fileFQN);

            // This follows the same steps as DownloadFile; only the calling operation differs.
            Stream responseStream = WebRequest.Create(url).GetResponse().GetResponseStream();
            FileStream writeStream = null;

            try
            {
                writeStream = new FileStream(fileFQN, FileMode.Create, FileAccess.Write);
                ReadWriteStream(responseStream, writeStream);
            }
            finally
            {
                try { responseStream.Close(); }
                catch { }
                try { writeStream.Close(); }
                catch { }
            }
        }

        private void ReadWriteStream(Stream readStream, Stream writeStream)
        {
            int length = 1024;
            Byte[] buffer = new Byte[length];
            // The copy moves 1024-byte chunks until Read returns 0, which marks the end of the
            // stream. A short read of fewer than 1024 bytes is written using its actual count.
            int bytesRead = readStream.Read(buffer, 0, length);
            while (bytesRead > 0)
            {
                writeStream.Write(buffer, 0, bytesRead);
                bytesRead = readStream.Read(buffer, 0, length);
            }
        }

        private void ClearSkipOnFile()
        {
            try
            {
                // The marker name is appended to the repository path, which already ends with a
                // separator.
                string fileName = FIRMWARES_FQN_PATH + "ES_SKIP.ON";
                log.DebugFormat("FirmwareUpgradeService: ClearSkipOnFile: Filename: {0}", fileName);
                if (File.Exists(fileName))
                {
                    log.DebugFormat("FirmwareUpgradeService: ClearSkipOnFile: Delete: {0}", fileName);
                    File.Delete(fileName);
                }
            }
            catch (Exception ex)
            {
                log.Debug("FirmwareUpgradeService: ClearSkipOnFile: Exception: ", ex);
            }
        }

        public string upgrade_device(CommunicationInfo info, string firmwareFileFQN)
        {
            // The incoming name is replaced by its full repository path, so everything after this
            // line works with an absolute path inside the repository.
            firmwareFileFQN = GetRepositoryFilePath(firmwareFileFQN);

            log.Info("FirmwareUpgradeService: upgrade_device: " + info.AdditionalParams.BaseModelName + " " + info.IPAddress + " " + info.AdditionalParams.SerialNumber + " > " + firmwareFileFQN);

            log.Debug("#region Initialize controller");
            // Handlers are attached before any check can fail. On the early returns below, this
            // controller is never stored in upgradeControllers.
            IFirmwareController fwController = FirmwareController.GetController();
            fwController.ProgressReport += new Fenvevo.Device.Controllers.FirmwareController.FirmwareController.ProgressEventHandler(fwController_ProgressReport);
            fwController.FinishReport += new Fenvevo.Device.Controllers.FirmwareController.FirmwareController.FinishEventHandler(fwController_FinishReport);
            log.Debug("#endregion Initialize controller");

            log.Debug("#region Initialize target");
            // The target carries the adaptor parameters that were derived from the same
            // CommunicationInfo, and the model name decides the login level later on.
            UpgradeTarget target = new UpgradeTarget(info.IPAddress);

            AdaptorParams adaptorParams = ServiceBaseHelper.GetAdaptorParams(info);
            target.SnmpParams = adaptorParams.AdaptorSnmpParams;
            target.TcpParams = adaptorParams.AdaptorTcpParams;
            target.FtpParams = adaptorParams.AdaptorFtpParams;
            target.SoapParams = adaptorParams.AdaptorSoapParams;
            target.ModelName = info.AdditionalParams.BaseModelName;
            log.Debug("#region Initialize target");

            log.Debug("Get firmware...");
            Firmware firmware = fwController.GetFirmware(new UpgradeSource(firmwareFileFQN));
            log.Debug("Firmware received.");

            // To use target.GetHashCode() directly as a key is problematic since it can vary for the same IP + model
            // Instead hashcode of the target object is used only as an unique key within this session and is converted to string
            string upgradeId = target.GetHashCode().ToString();
            log.Debug("upgradeId = [" + upgradeId + "]");

            lock (upgradeStatuses)
            {
                // A missing or non-OK firmware file is reported under the ID straight away, and no
                // device is contacted.
                if (firmware == null || firmware.Status != Fenvevo.Device.Controllers.FirmwareController.FirmwareStatus.OK)
                {
                    log.Debug("Firmware file is corrupted.");
                    upgradeStatuses[upgradeId] = UpgradeStatus.FirmwareFileCorruptError;
                    return upgradeId;
                }
            }
            log.Debug("Firmware file is OK.");

            // デバイスへ認証しにいく
            string deviceId = ServiceBaseHelper.GetDeviceID(info, log);
            // Any cached device session for this IP is dropped before the login below, so the
            // login does not reuse it.
            SessionCacheManager.Instance.DestroySession(info.IPAddress);

            try
            {
                log.Debug("FirmwareUpgradeService.upgrade_device: Authentication...");
                log.Debug("FirmwareUpgradeService.upgrade_device: Authentication: GetLoginController() start");
                ILoginController loginController = LoginController.GetLoginController(adaptorParams, target.ModelName, deviceId);
                log.Debug("FirmwareUpgradeService.upgrade_device: Authentication: GetLoginController() end");

                string deviceGeneration = DeviceController.GetDeviceGeneration(target.ModelName);
                LoginController.LoginLevel loginLevel = LoginController.LoginLevel.TYPE_MANAGER;
                // The login level depends on the device generation: "SF" logs in as admin, "GDI3"
                // as guest, and any other generation as manager.
                if ("SF".Equals(deviceGeneration))
                {
                    loginLevel = LoginController.LoginLevel.TYPE_ADMIN;
                }
                else if ("GDI3".Equals(deviceGeneration))
                {
                    // CPemGDI3Translator - no login
                    loginLevel = LoginController.LoginLevel.TYPE_GUEST;
                }
                else
                {
                    loginLevel = LoginController.LoginLevel.TYPE_MANAGER;
                }

                // A refused login, a timeout and a device controller exception all record
                // AuthenticationError. Only other exception types record UnknownError.
                if (!loginController.Login(loginLevel))
                {
                    log.Debug("Authentication is failed.");
                    lock (upgradeStatuses)
                    {
                        upgradeStatuses[upgradeId] = UpgradeStatus.AuthenticationError;
                    }
                    return upgradeId;
                }
                log.Debug("FirmwareUpgradeService.upgrade_device: Authentication passed.");
            }
            catch (DeviceControllerTimeoutException dcte)
            {
                log.Debug("FirmwareUpgradeService.upgrade_device: Authentication: DeviceControllerTimeoutException: " + dcte.Message);
                lock (upgradeStatuses)
                {
                    upgradeStatuses[upgradeId] = UpgradeStatus.AuthenticationError;
                }
                return upgradeId;
            }
            catch (DeviceControllerException dce)
            {
                log.Debug("FirmwareUpgradeService.upgrade_device: Authentication: DeviceControllerException: " + dce.Message);
                lock (upgradeStatuses)
                {
                    upgradeStatuses[upgradeId] = UpgradeStatus.AuthenticationError;
                }
                return upgradeId;
            }
            catch (Exception ex)
            {
                log.Debug("FirmwareUpgradeService.upgrade_device: Authentication: Exception: " + ex.Message);
                lock (upgradeStatuses)
                {
                    upgradeStatuses[upgradeId] = UpgradeStatus.UnknownError;
                }
                return upgradeId;
            }

            // Upgrading is recorded before the upgrade starts, so a poll made during the transfer
            // sees it rather than NotAvailable.
            lock (upgradeStatuses)
            {
                upgradeStatuses[upgradeId] = UpgradeStatus.Upgrading;
            }

            // The controller is stored before Upgrade is called, so a finish report fired during
            // or soon after the call can find the entry and detach its handlers.
            lock (upgradeControllers)
            {
                upgradeControllers[upgradeId] = fwController;
            }

            // The returned ID is the caller's only handle; the final state arrives later through
            // fwController_FinishReport.
            fwController.Upgrade(firmware, new UpgradeTarget[] { target }, true);
            log.DebugFormat("upgrade_device done, upgradeId is {0}", upgradeId);

            return upgradeId;
        }

        // データのバイナリ署名を検証する
        public string verify_signature(string fileName)
        {
            log.Debug("FirmwareUpgradeService: verify_signature called.");
            // The path is used as given after backslashes become forward slashes. Unlike the other
            // operations, it is not resolved inside the repository.
            fileName = fileName.Replace("\\", "/");
            log.Debug("FirmwareUpgradeService: verify_signature fileName: " + fileName);

            X509Certificate2Collection certificatesCollectionFromFile = GetCertificatesFromFile(fileName);

            // The result is one of "official", "not_official" or "not_verified".
            return GetCertificateVerificationInfo(certificatesCollectionFromFile);
        }


        //Selected file path is converted to the Certificate collection of its signature; a file whose
        //signature does not match its data gives an empty collection
        private X509Certificate2Collection GetCertificatesFromFile(string fileName)
        {
            byte[] signedFileData = GetDataFromFile(fileName);
            X509Certificate2Collection certificateCollection = new X509Certificate2Collection();

            try
            {
                SignedCms signedData = new SignedCms();
                signedData.Decode(signedFileData);
                // CheckSignature(true) verifies only the signature over the data and does not
                // validate the signer certificates. Certificate trust is judged later by chain
                // building.
                signedData.CheckSignature(true);
                certificateCollection = signedData.Certificates;
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                // A decode or signature failure leaves the collection empty, and an empty
                // collection is always reported as "not_verified".
                log.Debug("FirmwareUpgradeService: GetCertificatesFromFile: CryptographicException: ", e);
            }
            return certificateCollection;
        }

        //Content of the selected file is read into a byte array
        private byte[] GetDataFromFile(string fileName)
        {
            byte[] fileData = new byte[0];

            try
            {
                // FileMode.Open requires the file to exist. A missing file gives an empty array,
                // while other I/O errors propagate to the caller.
                using (FileStream fileStream = new FileStream(fileName, FileMode.Open))
                {
                    long fileLength = fileStream.Length;
                    fileData = new byte[fileLength];
                    // Bytes are read one at a time up to the length measured when the file was
                    // opened.
                    for (int index = 0; index < fileLength; index++)
                    {
                        fileData[index] = (byte)fileStream.ReadByte();
                    }
                }
            }
            catch (FileNotFoundException e)
            {
                log.Debug("FirmwareUpgradeService: GetDataFromFile: FileNotFoundException: ", e);
            }
            return fileData;
        }

        //Verification Info like trusted or untrusted etc is retrieved
        private string GetCertificateVerificationInfo(X509Certificate2Collection certificatesCollectionFromFile)
        {
            // The first attempt builds chains against the machine's certificate stores only. If
            // that fails, the second adds the file's own certificates as extra chain material.
            if (CheckForSpecificResult("official", certificatesCollectionFromFile))
            {
                return "official";
            }
            else
            {
                if (CheckForSpecificResult("not_official", certificatesCollectionFromFile))
                {
                    return "not_official";
                }
                else
                {
                    return "not_verified";
                }
            }
        }

        //Verification of Cerificate to get the desired result like trusted or not...
        private bool CheckForSpecificResult(string targetResult, X509Certificate2Collection certificatesCollectionFromFile)
        {
            // Null means no certificate has been seen yet. It becomes the first build result, and
            // any later failed build forces it to false. Example: builds true, false, true give
            // false; true, true give true.
            bool? allChainsBuilt = null;
            foreach (X509Certificate2 certificate in certificatesCollectionFromFile)
            {
                X509Chain xChain = new X509Chain();
                // Revocation is not checked, so offline machines get the same answer as online
                // ones.
                xChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;

                // Only the exact string "not_official" adds the embedded certificates; any other
                // targetResult value behaves like "official".
                if (targetResult.Equals("not_official"))
                {
                    xChain.ChainPolicy.ExtraStore.AddRange(certificatesCollectionFromFile);
                }

                if (allChainsBuilt == null)
                    allChainsBuilt = xChain.Build(certificate);
                else
                    allChainsBuilt = xChain.Build(certificate) ? allChainsBuilt : false;
            }
            // An empty collection leaves the flag null, which becomes false, so a file without
            // certificates never counts as official or not_official.
            return (allChainsBuilt == null) ? default(bool) : (bool)allChainsBuilt;
        }
    }
}
