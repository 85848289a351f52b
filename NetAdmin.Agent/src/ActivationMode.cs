using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
	/// <summary>
	/// License state of an optional function.
	/// </summary>
	[DataContract(Name = "ActivationMode")]
	public enum ActivationMode
	{
		/// <summary>
		/// The numeric values are part of the wire contract, so they must not be renumbered.
		/// </summary>
		[EnumMember]
		OFFICIAL = 0,
		[EnumMember]
		TRIAL = 1,
		[EnumMember]
		NOT_ACTIVATED = 2,
	}
}
