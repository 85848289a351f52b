using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of IDeviceDiscoveryService.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IDeviceDiscoveryService
	{
		/// <summary>
		/// Starts the device discovery.
		/// </summary>
		/// <param name="snmpDiscoveryParams">The SNMP discovery params.</param>
		/// <returns>the network identifier of the network sent in, i.e identifying the discovery that has been started</returns>
		[OperationContract]
		string start_device_discovery(SnmpDiscoveryInfo snmpDiscoveryParams);

		/// <summary>
		/// Same as start_device_discovery, but also accepts extra Property values. It returns the
		/// network id used with stop, is_discovery_active and collect_discovery_data.
		/// </summary>
		[OperationContract]
		string start_device_discovery_Advanced(SnmpDiscoveryInfo snmpDiscoveryParams, Property[] properties);

		/// <summary>
		/// Identifies a single device using its communication info, with no discovery session.
		/// </summary>
		[OperationContract]
		DiscoveryData identify_device(CommunicationInfo communicationInfo);

		/// <summary>
		/// Stops the device discovery.
		/// </summary>
		/// <param name="networkId">the network identifier of the discovery that is to be stoped</param>
		[OperationContract]
		void stop_device_discovery(string networkId);

		/// <summary>
		/// Determines whether the discovery is active.
		/// </summary>
		/// <param name="networkId">the network identifier of the discovery that is checked if is active or not</param>
		/// <returns>
		/// 	<c>true</c> if the discovery is active; otherwise, <c>false</c>.
		/// </returns>
		[OperationContract]
		bool is_discovery_active(string networkId);

		/// <summary>
		/// Collects the discovery data.
		/// </summary>
		/// <param name="networkId">the network identifier of the discovery for whitch the devices discovered are returned</param>
		/// <returns>NetworkDevice array of the devices found in the discovery</returns>
		[OperationContract]
		DiscoveryData[] collect_discovery_data(string networkId);
	}
}
