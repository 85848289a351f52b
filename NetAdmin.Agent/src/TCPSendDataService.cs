using log4net;
using NetAdmin.Agent;
using System.Collections.Generic;
using ICSharpCode.Core;
using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of TCPSendDataService.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	public class TCPSendDataService : ITCPSendDataService
	{
		#region Private Member(s)

		private ITCPSendDataService service;

		#endregion Private Member(s)

		#region Public Method(s)
		/// <summary>
		/// Initialize the TCPSendDataService and assign different kinds of the services
		/// </summary>
		public TCPSendDataService()
		{
			// The add-in tree is resolved on every call, and only the first registered
			// implementation is used.
			List<ITCPSendDataService> lst = AddInTree.BuildItems<ITCPSendDataService>(
				"/Agent/TCPSendDataService", null);
			service = lst[0];
		}

		public SessionResult TCPSendData(CommunicationInfo[] communicationsParams, int port, byte[] data)
		{
			log4net.ILog loginfo = LogManager.GetLogger("fenvevo.log");
			// Assumes a non-empty array with LoginParams and LocalAuthentication set. A null or
			// empty array throws here before any data is sent, and only the first device is
			// logged.
			loginfo.Debug("Current Auth is: " + communicationsParams[0].LoginParams.LocalAuthentication.ToString());
			return service.TCPSendData(communicationsParams, port, data);
		}

		/// <summary>
		/// Sends data over IPPS to all the devices described in the communicationsParams array.
		/// </summary>
		/// <param name="communicationsParams">The devices to send to.</param>
		/// <param name="url">The target URL.</param>
		/// <param name="data">The data to send.</param>
		/// <returns>A SessionResult that describes how the operation went.</returns>
		public SessionResult IppsSendData(CommunicationInfo[] communicationsParams, string url, byte[] data)
		{
			return service.IppsSendData(communicationsParams, url, data);
		}
		#endregion Public Method(s)
	}
}
