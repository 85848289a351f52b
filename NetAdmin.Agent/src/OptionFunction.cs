using System;
using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
	/// Type()
	/// Status()
	/// License()
	/// RemainingNumberOfTrial()
	/// ExpirationDateOfTrial()
	/// ActivationCode()
	[DataContract(Name = "OptionFunction")]
	public sealed class OptionFunction
	{
		/// <summary>
		/// Gets or sets the type of the optional function.
		/// </summary>
		/// <value>The type.</value>
		[DataMember]
		public OptionalFunctionType Type { get; set; }

		/// <summary>
		/// Gets or sets the status of the optional function.
		/// </summary>
		/// <value>The status.</value>
		[DataMember]
		public OptionFunctionStatus Status { get; set; }

		/// <summary>
		/// Gets or sets the license information of the optional function.
		/// </summary>
		/// <value>The license.</value>
		[DataMember]
		public ActivationMode License { get; set; }

		/// <summary>
		/// Gets or sets the remaining number of trial.
		/// </summary>
		/// <value>The remaining number of trial.</value>
		[DataMember]
		public uint RemainingNumberOfTrial { get; set; }

		/// <summary>
		/// Gets or sets the expiration date of trial.
		/// </summary>
		/// <value>The expiration date of trial.</value>
		[DataMember]
		public DateTime? ExpirationDateOfTrial { get; set; }

		/// <summary>
		/// Gets or sets the activation code.
		/// </summary>
		/// <value>The activation code.</value>
		[DataMember]
		public string ActivationCode { get; set; }

		/// <summary>
		/// Initializes a new instance of the <see cref="OptionFunction"/> class.
		/// </summary>
		/// <param name="type">The type.</param>
		/// <param name="license">The license.</param>
		public OptionFunction(OptionalFunctionType type, ActivationMode license)
		{
			Type = type;
			License = license;
		}

		public override string ToString()
		{
			// ExpirationDateOfTrial prints as empty when null, and ActivationCode prints as empty
			// when null.
			return string.Format("Type={0}, Status={1}, License={2}, RemainingNumberOfTrial={3}, ExpirationDateOfTrial={4}, ActivationCode={5}",
							Type, Status, License, RemainingNumberOfTrial, ExpirationDateOfTrial, ActivationCode);
		}
	}
}
