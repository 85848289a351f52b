/*
 * Publishes device certificate setup as a per-call WCF service over a single static
 * implementation, taken once from /Agent/DeviceCertificateSetupService and shared by all requests.
 * init_operation_session returns a string that the import, delete, assign and retrieve methods
 * take back as operationSessionID. The polling, result, log, close and cancel methods take the
 * same parameter. is_auto_cert_supported is the one call keyed by a model name instead of a
 * session. No method validates its arguments or enforces an order; all of them forward unchanged.
 */
using System.ServiceModel;
using ICSharpCode.Core;
using log4net;
using Fenvevo.Core.Services.Soap.DeviceSettingManagement;
using Fenvevo.Core.Services.Soap.DeviceSettingManagement.CertificationManagement;

namespace NetAdmin.Agent
{
    #region Service Implementation

    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class DeviceCertificateSetupService : IDeviceCertificateSetupService
    {
        // Create a singleton instance of the service implementation
        // so that all service calls are handled by the same instance.
        private static IDeviceCertificateSetupService service;

        // Initialize a singleton instance at the first call
        static DeviceCertificateSetupService()
        {
            // Executes once, before first use of the type. A failure here becomes a
            // TypeInitializationException that is rethrown on every later use of this class for
            // the life of the application domain.
            service = AddInTree.BuildItems<IDeviceCertificateSetupService>(
                "/Agent/DeviceCertificateSetupService",
                null)[0];
        }

        public DeviceCertificateSetupService()
        {
        }

        /// <summary>
        /// Returns the session string that the other operation methods take; the device list is not
        /// inspected here.
        /// </summary>
        public string init_operation_session(CommunicationInfo[] commInfoList)
        {
            return service.init_operation_session(commInfoList);
        }

        /// <summary>
        /// The certificate bytes, password and protocol list go through as given, with no size or
        /// null checks in this layer.
        /// </summary>
        public void import_device_certificate(string operationSessionID, byte[] certificateFile, string password, Protocol[] protocols)
        {
            service.import_device_certificate(operationSessionID, certificateFile, password, protocols);
        }

        public void import_root_certificate(string operationSessionID, byte[] certificateFile)
        {
            service.import_root_certificate(operationSessionID, certificateFile);
        }

        public void delete_device_certificate(string operationSessionID, string subject)
        {
            service.delete_device_certificate(operationSessionID, subject);
        }

        public void delete_root_certificate(string operationSessionID, string subject)
        {
            service.delete_root_certificate(operationSessionID, subject);
        }

        public void assign_device_certificate(string operationSessionID, string subject, Protocol[] protocols)
        {
            service.assign_device_certificate(operationSessionID, subject, protocols);
        }

        #region Auto Certificate Enrollment: 84_00d

        /// <summary>
        /// All 27 arguments are forwarded positionally in declaration order. Several settings are
        /// followed by their own is...Empty flag, for example verifyServerCert then
        /// isServerCertEmpty, and each pair stays adjacent. Many neighbours share a type (bool, int
        /// or string), so a swapped pair would still compile. Keep this list matched to the
        /// interface signature.
        /// </summary>
        public void retrieve_device_certificate(string operationSessionID, string installationArea ,
            string caServerAddress , string caChallengePassword, bool verifyServerCert,
            bool isServerCertEmpty, bool verifyDeviceCert, bool isDeviceCertEmpty, int timeout,
            bool autoRenew, bool isAutoRenewEmpty, int renewalPeriod, int autoCertVerLevel, int checkInterval,
            DeviceSettings.SCEP_REVOCATION_CHECK_TYPE revoceType, bool isRevocTypeEmpty,
            string proxyUsername, string proxyPassword, string countryCode, string state,
            string localName, string orgName, string orgUnName, string commonName, string email,
            CREATE_SELF_CERTIFICATE_KEY_LENGTH_TYPE keyLength,
            SUBJECT_ALTERNATIVE_NAME_TYPE subjAltName)
        {
            service.retrieve_device_certificate(operationSessionID, installationArea,
 caServerAddress, caChallengePassword, verifyServerCert,
 isServerCertEmpty, verifyDeviceCert, isDeviceCertEmpty, timeout,
 autoRenew, isAutoRenewEmpty, renewalPeriod, autoCertVerLevel, checkInterval,
revoceType, isRevocTypeEmpty,
 proxyUsername, proxyPassword, countryCode, state,
 localName, orgName, orgUnName, commonName, email,
 keyLength, subjAltName);
        }

        /// <summary>
        /// Keyed by base model name, not by session, so it can be called before
        /// init_operation_session.
        /// </summary>
        public bool is_auto_cert_supported(string baseModelName)
        {
            return service.is_auto_cert_supported(baseModelName);
        }

        #endregion

        public bool is_operation_finished(string operationSessionID)
        {
            return service.is_operation_finished(operationSessionID);
        }

        public OperationResult get_operation_result(string operationSessionID)
        {
            return service.get_operation_result(operationSessionID);
        }

        public byte[] get_operation_log(string operationSessionID)
        {
            return service.get_operation_log(operationSessionID);
        }

        public void close_operation(string operationSessionID)
        {
            service.close_operation(operationSessionID);
        }

        /// <summary>
        /// A cancel is forwarded like the other calls; what it stops, and whether close_operation
        /// is still needed afterwards, depends on the implementation.
        /// </summary>
        public void cancel_operation(string operationSessionID)
        {
            service.cancel_operation(operationSessionID);
        }
    }
#endregion // End Service Implementation

}
