using System;
using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of IDeviceCertificateSetupService.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IDeviceCertificateSetupService
	{
		/// <summary>
		/// Init a new Certificate Setup Operation Session for importing, assigning or retrieving
		/// certificates, for instance.
		/// </summary>
		/// <param name="commInfoList">List with communication information.</param>
		/// <returns>OperationSessionID</returns>
		[OperationContract]
		string init_operation_session(
				CommunicationInfo[] commInfoList);

		/// <summary>
		/// Imports a certificate to the specified installation area and assigns it to the device(s)
		/// (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <param name="certificateFile">The certificate file.</param>
		/// <param name="password">The password.</param>
		/// <param name="protocols">The protocols.</param>
		[OperationContract]
		void import_device_certificate(string operationSessionID,
				byte[] certificateFile, string password, Protocol[] protocols);

		/// <summary>
		/// Imports the root certificate.
		/// </summary>
		/// <param name="operationSessionID">The operation session ID.</param>
		/// <param name="certificateFile">The certificate file.</param>
		[OperationContract]
		void import_root_certificate(
				string operationSessionID, byte[] certificateFile);

		/// <summary>
		/// Deletes the specified device certificate (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operation session ID.</param>
		/// <param name="subject">The subject.</param>
		[OperationContract]
		void delete_device_certificate(
				string operationSessionID, string subject);

		/// <summary>
		/// Deletes the root certificate (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operation session ID.</param>
		/// <param name="subject">The subject.</param>
		[OperationContract]
		void delete_root_certificate(string operationSessionID, string subject);

		/// <summary>
		/// Assigns a device certificate to the device (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operation session ID.</param>
		/// <param name="subject">The subject.</param>
		/// <param name="protocols">The protocols.</param>
		[OperationContract]
		void assign_device_certificate(string operationSessionID,
				string subject, Protocol[] protocols);

		/// <summary>
		/// Retrieves the device certificate (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operation session ID.</param>
		/// <param name="installationArea">The installation area.</param>
		/// <param name="caServerAddress">The CA server address.</param>
		/// <param name="caChallengePassword">The CA challenge password; Can be null</param>
		/// <param name="verifyServerCert">If true, verify the server certificate.</param>
		/// <param name="isServerCertEmpty">if set to <c>true</c> [is server cert empty].</param>
		/// <param name="verifyDeviceCert">If true, verify the the device certificate.</param>
		/// <param name="isDeviceCertEmpty">if set to <c>true</c> [is device cert empty].</param>
		/// <param name="timeout">The timeout (in minutes).</param>
		/// <param name="autoRenew">If true, use auto renewal.</param>
		/// <param name="isAutoRenewEmpty">if set to <c>true</c> [is automatic renew empty].</param>
		/// <param name="renewalPeriod">The renewal period (in days).</param>
		/// <param name="autoCertVerLevel">The automatic cert ver level (1..3).</param>
		/// <param name="checkInterval">The check interval (in minutes).</param>
		/// <param name="revoceType">Type of the revoce (OFF / CRL Only / OCSP Only / or CRL or OCSP).</param>
		/// <param name="isRevocTypeEmpty">if set to <c>true</c> [is reaction type empty].</param>
		/// <param name="proxyUsername">The proxy username.</param>
		/// <param name="proxyPassword">The proxy password.</param>
		/// <param name="countryCode">The country code (2 letters).</param>
		/// <param name="state">The state.</param>
		/// <param name="localName">Name of the local.</param>
		/// <param name="orgName">Name of the org.</param>
		/// <param name="orgUnName">Name of the org un.</param>
		/// <param name="commonName">Name of the common.</param>
		/// <param name="email">The email.</param>
		/// <param name="keyLength">Length of the key (512 / 1024 / 2048 bit).</param>
		/// <param name="subjAltName">Name of the subj alt.</param>
		[OperationContract]
		void retrieve_device_certificate(string operationSessionID,
			string installationArea, string caServerAddress,
			string caChallengePassword, bool verifyServerCert, bool isServerCertEmpty,
			bool verifyDeviceCert, bool isDeviceCertEmpty, int timeout,
			bool autoRenew, bool isAutoRenewEmpty, int renewalPeriod,
			int autoCertVerLevel, int checkInterval,
			Fenvevo.Core.Services.Soap.DeviceSettingManagement.DeviceSettings.
				SCEP_REVOCATION_CHECK_TYPE revoceType, bool isRevocTypeEmpty,
			string proxyUsername, string proxyPassword,
			string countryCode, string state, string localName, string orgName,
			string orgUnName, string commonName, string email,
			Fenvevo.Core.Services.Soap.DeviceSettingManagement.CertificationManagement.
				CREATE_SELF_CERTIFICATE_KEY_LENGTH_TYPE keyLength,
			Fenvevo.Core.Services.Soap.DeviceSettingManagement.CertificationManagement.
				SUBJECT_ALTERNATIVE_NAME_TYPE subjAltName);

		/// <summary>
		/// Reports whether the model with this base name supports automatic certificate retrieval,
		/// as configured by retrieve_device_certificate.
		/// </summary>
		[OperationContract]
		bool is_auto_cert_supported(string baseModelName);

		/// <summary>
		/// Gets a boolean value that indicates if the operation has completed.
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <returns>True if the operation is completed, otherwise false.</returns>
		[OperationContract]
		bool is_operation_finished(string operationSessionID);

		/// <summary>
		/// Gets the result of the operation.
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <returns>returns an OperationResult that contains information about the operation.</returns>
		[OperationContract]
		OperationResult get_operation_result(string operationSessionID);

		/// <summary>
		/// Gets the operation log.
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <returns>Operation log</returns>
		[OperationContract]
		byte[] get_operation_log(string operationSessionID);

		/// <summary>
		/// Closes the operation.
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		[OperationContract]
		void close_operation(string operationSessionID);

		/// <summary>
		/// Cancels the operation.
		/// </summary>
		/// <param name="operationSessionID">The operation session ID.</param>
		[OperationContract]
		void cancel_operation(string operationSessionID);
	}
}
