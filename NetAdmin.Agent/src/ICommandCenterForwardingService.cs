using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Each call is independent with no WCF session, so any state must be carried in the arguments.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface ICommandCenterForwardingService
	{
		/// <summary>
		/// Gets the responce.
		/// </summary>
		/// <param name="ipAddress">The ip address.</param>
		/// <param name="port">The port.</param>
		/// <param name="data">The data.</param>
		/// <returns>The responce data</returns>
		[OperationContract]
		byte[] GetResponce(string ipAddress, int port, byte[] data);

		/// <summary>
		/// Changes the password.
		/// </summary>
		/// <param name="commInfoList">The comm info list.</param>
		/// <param name="newPassword">The new password.</param>
		/// <returns>a list of responces per device</returns>
		[OperationContract]
		ChangePasswordResult[] ChangePassword(
			CommunicationInfo[] commInfoList, string newPassword);
	}
}
