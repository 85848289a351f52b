using NetAdmin.Agent;
using System.Collections.Generic;
using ICSharpCode.Core;
using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of SnmpTrapReceiverService.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	public class SnmpTrapService : ISnmpTrapService
	{
		#region Private Member(s)

		private ISnmpTrapService service;

		#endregion Private Member(s)

		#region Public Method(s)

		/// <summary>
		/// Initialize the member variable
		/// </summary>
		public SnmpTrapService()
		{
			// The add-in tree is queried on every call because the instance mode is PerCall. The
			// first registered item is used, and an empty list throws ArgumentOutOfRangeException.
			List<ISnmpTrapService> collection = AddInTree.BuildItems<ISnmpTrapService>(
				"/Agent/SnmpTrapService", null);
			service = collection[0];
		}

		/// <summary>
		/// start the Trap server
		/// </summary>
		/// <param name="trapCommunity">community</param>
		/// <returns>if successfully open the Trap Server</returns>
		public bool start_trap_server(string trapCommunity, int port)
		{
			return service.start_trap_server(trapCommunity, port);
		}

		/// <summary>
		/// stop the Trap server
		/// </summary>
		/// <returns>if successfully close the Trap Server</returns>
		public bool stop_trap_server()
		{
			return service.stop_trap_server();
		}

		/// <summary>
		/// collect the trap data, a list of data received from the trap since the 
		/// old data has been wiped out
		/// </summary>
		/// <returns>trap data received since last call</returns>
		public string[] collect_trap_data()
		{
			// Per the contract, each call returns only the data received since the previous call,
			// so two callers polling will split the traps between them.
			return service.collect_trap_data();
		}

		#endregion Public Method(s)
	}
}
