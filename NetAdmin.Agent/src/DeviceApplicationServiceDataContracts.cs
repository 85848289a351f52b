using System;
using System.Runtime.Serialization;

namespace NetAdmin.Agent
{

#region Data Contracts

    /// <summary>
    /// Represents an object of information contained in a JAR installation package.
    /// </summary>
    [DataContract]
    public class PackageInfo
    {
        /// <summary>
        /// Strings default to empty and both flags to false, so an unfilled instance reads as an
        /// invalid package.
        /// </summary>
        private string applicationID = "";
        private string applicationName = "";
        private string applicationVersion = "";
        private bool isValidPackage = false;
        private bool isActivationRequired = false;

        /// <summary>
        /// Application ID
        /// </summary>
        [DataMember]
        public string ApplicationID
        {
            get { return this.applicationID; }
            set { this.applicationID = value; }
        }

        /// <summary>
        /// Application Name
        /// </summary>
        [DataMember]
        public string ApplicationName
        {
            get { return this.applicationName; }
            set { this.applicationName = value; }
        }

        /// <summary>
        /// Application Version Name
        /// </summary>
        [DataMember]
        public string ApplicationVersion
        {
            get { return this.applicationVersion; }
            set { this.applicationVersion = value; }
        }

        /// <summary>
        /// Flag is the package valid
        /// </summary>
        [DataMember]
        public bool IsValidPackage
        {
            get { return this.isValidPackage; }
            set { this.isValidPackage = value; }
        }

        /// <summary>
        /// Flag is the package required activation
        /// </summary>
        [DataMember]
        public bool IsActivationRequired
        {
            get { return this.isActivationRequired; }
            set { this.isActivationRequired = value; }
        }
    }

    /// <summary>
    /// Represents an object of information representing an Application on a device.
    /// </summary>
    [DataContract]
    public class ApplicationInfo
    {
        private string applicationID = "";
        private string applicationName = "";
        private string applicationVersion = "";
        /// <summary>
        /// When left unset, the state holds the enum's zero value.
        /// </summary>
        private ApplicationStateEnum applicationState;

        /// <summary>
        /// Application ID
        /// </summary>
        [DataMember]
        public string ApplicationID
        {
            get { return this.applicationID; }
            set { this.applicationID = value; }
        }

        /// <summary>
        /// Application Name
        /// </summary>
        [DataMember]
        public string ApplicationName
        {
            get { return this.applicationName; }
            set { this.applicationName = value; }
        }

        /// <summary>
        /// Application Version Name
        /// </summary>
        [DataMember]
        public string ApplicationVersion
        {
            get { return this.applicationVersion; }
            set { this.applicationVersion = value; }
        }

        /// <summary>
        /// Application State
        /// </summary>
        [DataMember]
        public ApplicationStateEnum ApplicationState
        {
            get { return this.applicationState; }
            set { this.applicationState = value; }
        }
    }

    /// <summary>
    /// Represents an information about accessing to token management.
    /// </summary>
    [DataContract]
    public class ActivationInfo
    {
        /// <summary>
        /// All fields default to empty strings, never null, unless a setter assigns null.
        /// </summary>
        private string serialNumber = "";
        private string activationCode = "";
        private string ipAddress = "";

        /// <summary>
        ///  Serial Number
        /// </summary>
        [DataMember]
        public string SerialNumber
        {
            get { return this.serialNumber; }
            set { this.serialNumber = value; }
        }

        /// <summary>
        /// Activation Code
        /// </summary>
        [DataMember]
        public string ActivationCode
        {
            get { return this.activationCode; }
            set { this.activationCode = value; }
        }

        /// <summary>
        /// Token Server IP Address (optional)
        /// </summary>
        [DataMember]
        public string IpAddress
        {
            get { return this.ipAddress; }
            set { this.ipAddress = value; }
        }
    }

    /// <summary>
    /// Represents an IPPS access information.
    /// </summary>
    [DataContract]
    public class IPPSInfo
    {
        /// <summary>
        /// Defaults apply whenever a caller leaves a field unset: the /printers/lp1 path, a
        /// 60-second timeout and 5 retries.
        /// </summary>
        private string ippsPath = "/printers/lp1";
        private int timeout = 60;
        private int retries = 5;

        /// <summary>
        /// IPPS Relative Path URL
        /// </summary>
        [DataMember]
        public string IPPSPath
        {
            get { return this.ippsPath; }
            set { this.ippsPath = value; }
        }

        /// <summary>
        /// Session Timeout in seconds
        /// </summary>
        [DataMember]
        public int Timeout
        {
            // The value is in seconds; for example, 60 means a one-minute session timeout.
            get { return this.timeout; }
            set { this.timeout = value; }
        }

        /// <summary>
        /// Number of retries performed by IPPS client
        /// </summary>
        [DataMember]
        public int Retries
        {
            get { return this.retries; }
            set { this.retries = value; }
        }
    }

#endregion // End Data Contracts
}
