using System.Runtime.Serialization;

namespace NetAdmin.Agent
{
#region Data Contracts
    /// <summary>
    /// Represents the result of a password change on a device.
    /// </summary>
    [DataContract]
    public class ChangePasswordResult
    {
        /// <summary>
        /// Defaults report success with an empty message, so an object left unpopulated reads as a
        /// success.
        /// </summary>
        private bool isSuccessful = true;
        private string message = "";

        public ChangePasswordResult()
        { }

        /// <summary>
        /// The message is stored as given; passing null overrides the empty-string default.
        /// </summary>
        public ChangePasswordResult(bool isSuccessful, string message)
        {
            this.isSuccessful = isSuccessful;
            this.message = message;
        }
        /// <summary>
        /// Bool state of operation
        /// </summary>
        [DataMember]
        public bool IsSuccessful
        {
            get { return this.isSuccessful; }
            set { this.isSuccessful = value; }
        }

        /// <summary>
        /// Message of Operaton
        /// </summary>
        [DataMember]
        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }
    }

    /// <summary>
    /// Represents the status of an Operation as well as any
    /// general message from the operation.
    /// </summary>
    [DataContract]
    public class OperationResult
    {
        /// <summary>
        /// New results start as successful with an empty message; failures must set IsSuccessful to
        /// false explicitly.
        /// </summary>
        private bool isSuccessful = true;
        private string message = "";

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
    }

    /// <summary>
    /// Represents an object of result from list of applications on device.
    /// </summary>
    [DataContract]
    public class GetApplicationsResult
    {
        /// <summary>
        /// The application list defaults to null, not to an empty array, so callers must check it.
        /// </summary>
        private bool isSuccessful = true;
        private string message = "";
        private ApplicationInfo[] applicationInfo;

        /// <summary>
        /// Represents an object of operation result.
        /// </summary>
        [DataMember]
        public bool IsSuccessful
        {
            get { return this.isSuccessful; }
            set { this.isSuccessful = value; }
        }

        /// <summary>
        /// Represents a message of operation result.
        /// </summary>
        [DataMember]
        public string Message
        {
            get { return this.message; }
            set { this.message = value; }
        }

        /// <summary>
        /// List of application information.
        /// </summary>
        [DataMember]
        public ApplicationInfo[] ApplicationInfo
        {
            get { return this.applicationInfo; }
            set { this.applicationInfo = value; }
        }

    }
#endregion

}
