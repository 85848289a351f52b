using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
#region Data Contracts
    /// <summary>
    /// Has the same success and message fields as OperationResult, plus per-device user update
    /// parameters. It does not inherit from OperationResult.
    /// </summary>
    [DataContract]
    public class MultisetResult
    {
        private bool isSuccessful = true;
        private string message = "";
        /// <summary>
        /// Defaults to null, so callers must check it before iterating.
        /// </summary>
        private UserUpdateParams[] deviceUserUpdateParams;

        /// <summary>
        /// Represents an IP Address list on which the current operation failed. 
        /// </summary>
        [DataMember]
        public UserUpdateParams[] DeviceUserUpdateParams
        {
            get { return this.deviceUserUpdateParams; }
            set { this.deviceUserUpdateParams = value; }
        }

        #region implementation OperationResult

        /// <summary>
        /// Reports if the Operation succeeded or not. 
        /// If there was a general message from the Operation, here it is.
        /// </summary>
        [DataMember]
        public bool IsSuccessful
        {
            get { return this.isSuccessful; }
            set { this.isSuccessful = value; }
        }

        /// <summary>
        /// If there was a general message from the Operation, here it is.
        /// </summary>
        [DataMember]
        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        #endregion // End OperationResult
    }
#endregion

}
