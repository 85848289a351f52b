using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of IDeviceMultiSetService.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IDeviceMultiSetService
	{

		/// <summary>
		/// Loads one multiset feature from a device. The plural form below handles several at once.
		/// </summary>
		[OperationContract]
		LoadFeatureResult get_mset_feature_from_device_advanced(
			CommunicationInfo commInfo, MultiSetFeatureEnum feature);

		/// <summary>
		/// Validates a template file against a single feature and a target model name before a
		/// session is started.
		/// </summary>
		[OperationContract]
		TemplateFileEnum check_multiset_template(
				byte[] templateFile, MultiSetFeatureEnum feature, string targetModelName);

		/// <summary>
		/// Init a new MultiSet  operation session. Includes getting capabilities from the device.
		/// </summary>
		/// <param name="commInfo">The commInfoList</param>
		/// <param name="features">The features.</param>
		/// <returns>The feature result.</returns>
		[OperationContract]
		LoadFeatureResultEx get_mset_features_from_device(
				CommunicationInfo commInfo, MultiSetFeatureEnum[] features);

		/// <summary>
		/// Array form of check_multiset_template, returning a richer CheckFileResult.
		/// </summary>
		[OperationContract]
		CheckFileResult check_multiset_template_ex(
				byte[] templateFile, MultiSetFeatureEnum[] features, string targetModelName);

		/// <summary>
		/// Init a new MultiSet  operation session.
		/// </summary>
		/// <param name="commInfoList">The commInfoList.</param>
		/// <param name="templateFile">The template file.</param>
		/// <param name="features">The features.</param>
		/// <returns>The mset session ID</returns>
		[OperationContract]
		string init_mset_session(
				CommunicationInfo[] commInfoList, byte[] templateFile, MultiSetFeatureEnum[] features);

		/// <summary>
		/// This API is used to sum up at restart needed parameters. The application will
		/// handle each devices reboot parameter and ONLY give the final result of whatever
		/// the devices need for being able to set all parameters.
		/// </summary>
		/// <param name="msetSessionID">The mset session ID.</param>
		/// <returns>The result of the restart needed check</returns>
		[OperationContract]
		RebootOptionEnum is_restart_needed(String msetSessionID);

		/// <summary>
		/// Runs a session made by init_mset_session. needRestart is typically taken from
		/// is_restart_needed. Progress is then polled with is_multiset_finished, and the session is
		/// released with close_multiset.
		/// </summary>
		[OperationContract]
		void start_multiset(string msetSessionID, bool needRestart, bool isOverride);

		/// <summary>
		/// Gets a boolean value that indicates if the operation has completed.
		/// </summary>
		/// <param name="msetSessionID">The mset session ID.</param>
		/// <returns>True if the operation is completed, otherwise false.</returns>
		[OperationContract]
		bool is_multiset_finished(string msetSessionID);

		/// <summary>
		/// Gets the results of the multiset.
		/// </summary>
		/// <param name="msetSessionID">The mset session ID.</param>
		/// <returns>MultisetResult Object. Including OperationResult and FeatureOperationResult array.</returns>
		[OperationContract]
		MultisetResult get_mset_result(string msetSessionID);

		/// <summary>
		/// Gets the multiset log.
		/// </summary>
		/// <param name="msetSessionID">The mset session ID.</param>
		/// <returns>Operation log</returns>
		[OperationContract]
		byte[] get_multiset_log(string msetSessionID);

		/// <summary>
		/// Closes the multiset.
		/// </summary>
		/// <param name="msetSessionID">The mset session ID.</param>
		[OperationContract]
		void close_multiset(string msetSessionID);

		/// <summary>
		/// Cancels the multiset.
		/// </summary>
		/// <param name="msetSessionID">The mset session ID.</param>
		[OperationContract]
		void cancel_multiset(string msetSessionID);

		/// <summary>
		/// Lists the multiset features contained in a template file.
		/// </summary>
		[OperationContract]
		System.Collections.Generic.List<MultiSetFeatureEnum> get_features_from_file(
					byte[] file);

		/// <summary>
		/// Determines whether the specified device has a hard drive.
		/// </summary>
		/// <param name="commInfo">The communications info.</param>
		/// <returns>true if the device has a hard drive; otherwise, false.</returns>
		[OperationContract]
		bool is_hdd_available(CommunicationInfo commInfo);
	}
}
