using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of IDeviceApplicationService.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IDeviceApplicationService
	{
		/// <summary>
		/// Retrieves the applications installed on a device.
		/// </summary>
		/// <param name="commInfo">Communication information.</param>
		/// <returns>All information about the installed opitonal applications.</returns>
		[OperationContract]
		GetApplicationsResult get_applications_from_device(
				CommunicationInfo commInfo);

		/// <summary>
		/// Gets the installation package info.
		/// </summary>
		/// <param name="instPackageFile">The installation package file.</param>
		[OperationContract]
		PackageInfo get_installation_package_info(byte[] instPackageFile);

		/// <summary>
		/// Init a new Application Operation Session for installation, activation, or uninstallation.
		/// </summary>
		/// <param name="commInfoList">List with communication information.</param>
		/// <param name="ippsInfo">The ippsInfo.</param>
		/// <returns>The operationSessionID.</returns>
		[OperationContract]
		string init_operation_session(
				CommunicationInfo[] commInfoList, IPPSInfo ippsInfo);

		/// <summary>
		/// Installs an optional application on a device (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <param name="instPackageFile">The specified installation package file of the application.</param>
		[OperationContract]
		void install_application(
				string operationSessionID, byte[] instPackageFile);

		/// <summary>
		/// Installs and activates an optional application on a device (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <param name="instPackageFile">The specified installation package file of the application.</param>
		/// <param name="activationInfo">The activation info.</param>
		[OperationContract]
		void install_activate_application(string operationSessionID,
				byte[] instPackageFile, ActivationInfo[] activationInfo);

		/// <summary>
		/// Activates an optional application on a device.
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <param name="applicationID">The specified applicationID of the application.</param>
		/// <param name="activationInfo">The activation info.</param>
		[OperationContract]
		void activate_application(
				string operationSessionID, string applicationID, ActivationInfo[] activationInfo);

		/// <summary>
		/// Uninstalls an optional application from a device (asynchronous).
		/// </summary>
		/// <param name="operationSessionID">The operationSessionID.</param>
		/// <param name="applicationID">The application's identifier.</param>
		[OperationContract]
		void uninstall_application(
				string operationSessionID, string applicationID);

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
		/// Deactivates the application.
		/// </summary>
		/// <param name="operationSessionID">The operation session ID.</param>
		/// <param name="applicationID">The application ID.</param>
		/// <param name="activationInfo">The activation info.</param>
		[OperationContract]
		void deactivate_application(
				string operationSessionID, string applicationID, ActivationInfo[] activationInfo);
	}
}
