/*
 * Exposes the optional-function management operations as a WCF service by forwarding each call,
 * with its arguments and result unchanged, to one implementation taken from the add-in tree. WCF
 * makes a new instance per call, but that implementation sits in a static field, so it is built
 * once and shared by every call and thread. The session string from initi_operation and the
 * sessionId given to the other methods pass through without checks here.
 */
using System.Collections.Generic;
using NetAdmin.Agent;
using ICSharpCode.Core;
using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of OptionalFunctionManagementService.
	/// </summary>
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
	public class OptionalFunctionManagementService : IOptionalFunctionManagementService
	{
		#region private member variables
		/// <summary>
		/// Shared by all per-call instances; set once by the static constructor before any method
		/// runs.
		/// </summary>
		static IOptionalFunctionManagementService service;
		#endregion

		#region constructor
		/// <summary>
		/// Static constructor
		/// </summary>
		static OptionalFunctionManagementService()
		{
			// Takes the first item built at this path; an empty list makes the indexer throw,
			// which fails the type's initialization.
			service = AddInTree.BuildItems<IOptionalFunctionManagementService>(
				"/Agent/OptionalFunctionManagementService", null)[0];
			
		}
		#endregion

		#region Interface member methods
		public string initi_operation(
				Dictionary<CommunicationInfo, IEnumerable<OptionFunction>> parameters)
		{
			return service.initi_operation(parameters);
		}

		public void start_operation(string sessionId)
		{
			service.start_operation(sessionId);
		}

		public void cancel_operation(string sessionId)
		{
			service.cancel_operation(sessionId);
		}

		public bool is_operation_completed(string sessionId)
		{
			return service.is_operation_completed(sessionId);
		}

		public void close_operation(string sessionId)
		{
			service.close_operation(sessionId);
		}

		public byte[] get_operation_log(string sessionId)
		{
			return service.get_operation_log(sessionId);
		}

		public OperationResult get_operation_result(string sessionId)
		{
			return service.get_operation_result(sessionId);
		}

		public OptionFunctionStatusResult get_optional_function_status(
				CommunicationInfo communicationInfo)
		{
			return service.get_optional_function_status(communicationInfo);
		}
		#endregion
	}
}
