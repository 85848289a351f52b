/*
 * Publishes firmware upgrade operations as a per-call WCF service. Each instance builds its own
 * implementation from /Agent/FirmwareUpgradeService. Unlike the other facades, its constructor
 * logs a failed lookup before rethrowing. The HTTP server, download, command, FTP, upgrade and
 * signature calls are forwarded unchanged. upgrade_device returns a string, and get_upgrade_status
 * is keyed by an upgradeID string.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using ICSharpCode.Core;
using log4net;
using System.Diagnostics;
using System.Net.Sockets;


namespace NetAdmin.Agent
{
#region SERVICE
    /// <summary>
    /// Provides certain networking services.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class FirmwareUpgradeService : IFirmwareUpgradeService
    {
        private IFirmwareUpgradeService service;

        /// <summary>
        /// A lookup failure is logged and then thrown to the caller, as the other services do.
        /// </summary>
        public FirmwareUpgradeService()
        {
            // The try covers both the add-in lookup and the [0] index, so an empty item list is
            // logged here too.
            try
            {
                List<IFirmwareUpgradeService> serviceStubs = AddInTree.BuildItems<IFirmwareUpgradeService>(
                    "/Agent/FirmwareUpgradeService",
                    null);
                this.service = serviceStubs[0];
            }
            catch (Exception ex)
            {
                // Two Debug entries go to the agent.log logger: the exception message first, then
                // its stack trace. Only the outer exception is logged, not inner ones.
                LogManager.GetLogger("agent.log").Debug("NetAdmin.Agent.FirmwareUpgradeService. Exception.Message: " + ex.Message);
                LogManager.GetLogger("agent.log").Debug("NetAdmin.Agent.FirmwareUpgradeService. Exception.StackTrace: " + ex.StackTrace);
                // A bare throw keeps the original stack trace, and the request that triggered
                // construction fails with that exception.
                throw;
            }
        }

        #region IFirmwareUpgradeService Members


        /// <summary>
        /// The next request gets a fresh instance and lookup. Whether a later stop_http_server acts
        /// on the same server is decided by the built item, not by this class, which keeps no state
        /// between calls.
        /// </summary>
        public void start_http_server(string targetIP)
        {
            service.start_http_server(targetIP);
        }

        public void stop_http_server()
        {
            service.stop_http_server();
        }

        public string get_server_url()
        {
            return service.get_server_url();
        }

        /// <summary>
        /// The firmware file name is passed as given, and the returned path string is not examined.
        /// </summary>
        public string get_server_file_path(string firmwareFileFQN)
        {
            return service.get_server_file_path(firmwareFileFQN);
        }

        public void download_files(string files, string url)
        {
            service.download_files(files, url);
        }

        public void download_cert_files(string files, string url)
        {
            service.download_cert_files(files, url);
        }

        public void send_prescribe_command(string tcpParams, string command)
        {
            service.send_prescribe_command(tcpParams, command);
        }

        public string get_prescribe_result(string tcpParams)
        {
            return service.get_prescribe_result(tcpParams);
        }


        public string ftp_put_file(string ftpParams, string filePath)
        {
            return service.ftp_put_file(ftpParams, filePath);
        }


        /// <summary>
        /// Returns the implementation's string unchanged; this class does not record it, so any
        /// status lookup relies on the caller passing a value back to get_upgrade_status.
        /// </summary>
        public string upgrade_device(CommunicationInfo info, string firmwareFileFQN)
        {
            return service.upgrade_device(info, firmwareFileFQN);
        }


        public UpgradeStatus get_upgrade_status(string upgradeID)
        {
            return service.get_upgrade_status(upgradeID);
        }

        public string verify_signature(string fileName)
        {
            return service.verify_signature(fileName);
        }

        #endregion

    }
#endregion
}
