using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Contains information about an option functions object.
	/// </summary>
	[DataContract(Name = "OptionFunctionStatusResult")]
	public sealed class OptionFunctionStatusResult
	{
		/// <summary>
		/// Gets or sets the device id.
		/// </summary>
		/// <value>The device id.</value>
		[DataMember]
		public string DeviceId { get; set; }

		/// <summary>
		/// Gets or sets the result.
		/// </summary>
		/// <value>The result.</value>
		[DataMember]
		public string Result { get; set; }

		/// <summary>
		/// Gets or sets the error reason.
		/// </summary>
		/// <value>The error reason.</value>
		[DataMember]
		public byte[] ErrorReason { get; set; }

		/// <summary>
		/// Gets or sets the optional functions.
		/// </summary>
		/// <value>The optional functions.</value>
		[DataMember]
		public IEnumerable<OptionFunction> OptionFunctions { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="OptionFunctionStatusResult"/> class.
		/// </summary>
		/// <param name="deviceId">The device id.</param>
		/// <param name="optionFunctions">The option functions.</param>
		/// <param name="result">The result.</param>
		/// <param name="errorReason">The error reason.</param>
		public OptionFunctionStatusResult(string deviceId, IEnumerable<OptionFunction> optionFunctions, string result, byte[] errorReason)
		{
			// The arguments are stored as given with no null checks. OptionFunctions keeps the
			// caller's sequence, so a lazy enumerable is only evaluated when it is serialized.
			DeviceId = deviceId;
			OptionFunctions = optionFunctions;
			Result = result;
			ErrorReason = errorReason;
		}
	}
}
