using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
	/// <summary>
	/// State of an application installed on a device.
	/// </summary>
	[DataContract(Name = "ApplicationState")]
	public enum ApplicationStateEnum
	{
		/// <summary>
		/// The numeric values are part of the wire contract. Note that TrialMode is 2 here, while
		/// TRIAL is 1 in ActivationMode.
		/// </summary>
		[EnumMember]
		NotActivated = 0,
		[EnumMember]
		Activated = 1,
		[EnumMember]
		TrialMode = 2,
	}
}
