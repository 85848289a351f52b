using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Description of IAgentStatusService.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.NotAllowed)]
	public interface IAgentStatusService
	{
		/// <summary>
		/// Get Alive terminal.
		/// </summary>
		/// <returns>True if all went well, otherwise an error occurred.</returns>
		[OperationContract]
		bool agent_alive();

		/// <summary>
		/// Gets the model support revision.
		/// </summary>
		/// <returns>The revision number of the model support.</returns>
		[OperationContract]
		int get_model_support_revision();

		/// <summary>
		/// Gets the NetAdmin Agent version.
		/// </summary>
		/// <returns>The Agent's version</returns>
		[OperationContract]
		string get_agent_version();

		/// <summary>
		/// Updates the model support.
		/// </summary>
		/// <param name="updateArchive">Compressed and encrypted archive with update data.</param>
		/// <returns>true if the operation was successful and an update is available, false otherwise.</returns>
		[OperationContract]
		bool update_model_support(byte[] updateArchive);
	}
}
