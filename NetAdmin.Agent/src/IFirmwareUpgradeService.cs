/*
 * Defines the WCF contract for firmware upgrade work: an HTTP server bound to a target IP, file
 * and certificate downloads, command sending over TCP, FTP uploads, signature checks and device
 * upgrades. get_upgrade_status takes an upgrade ID string and reports progress as an
 * UpgradeStatus, so upgrades are followed by polling. Sessions are not allowed, so the server
 * started by start_http_server is not tied to any caller's session.
 */
using System;
using System.ServiceModel;


using Windows = System.Collections.Generic;

# region Type definitions

namespace NetAdmin.Agent
{
    [ServiceContract(SessionMode = SessionMode.NotAllowed)]
    public interface IFirmwareUpgradeService
    {
        [OperationContract]
        void start_http_server(String targetIP);

        [OperationContract]
        void stop_http_server();

        [OperationContract]
        String get_server_url();

        [OperationContract]
        String get_server_file_path(String firmwareFileFQN);

        [OperationContract]
        void download_files(String files, String url);

        [OperationContract]
        void download_cert_files(String files, String url);

        /// <summary>
        /// tcpParams and ftpParams are single strings, so their format is set by the implementation
        /// rather than by the contract.
        /// </summary>
        [OperationContract]
        void send_prescribe_command(String tcpParams, String command);

        [OperationContract]
        String get_prescribe_result(String tcpParams);

        [OperationContract]
        String ftp_put_file(String ftpParams, String filePath);

        [OperationContract]
        String upgrade_device(CommunicationInfo info, String firmwareFileFQN);

        [OperationContract]
        UpgradeStatus get_upgrade_status(String upgradeID);

        [OperationContract]
        String verify_signature(String fileName);
    }
}

# endregion
