using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
	/// <summary>
	/// Kind of credential that failed authentication.
	/// </summary>
	[DataContract(Name = "AuthenticationErrorType")]
	public enum AuthenticationErrorType
	{
		/// <summary>
		/// The numeric values are sent over the wire, so append new kinds rather than reorder
		/// these.
		/// </summary>
		[EnumMember]
		ACCOUNT_ADMINISTRATOR_CODE = 0,
		[EnumMember]
		COMMAND_CENTER_PASSWORD = 1,
		[EnumMember]
		USERNAME_PASSWORD = 2,
		[EnumMember]
		USERNAME_PASSWORD_USE_LOCAL = 3,
	}
}
