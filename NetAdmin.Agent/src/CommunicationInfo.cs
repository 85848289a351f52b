/*
 * Defines the serializable types the agent exchanges for a device: how to reach it (address,
 * login, SNMP target, device details), outcomes of feature loads and file checks, user updates,
 * property results, SNMP settings, property parameters and discovery records. Most types are plain
 * property bags marked for DataContract serialization, and a few carry logic. CommunicationInfo
 * keeps its address as raw text and resolves it on every read of IPAddress. Its SnmpTarget getter
 * copies that resolved address into a target that has none. SnmpParams and Property turn their
 * fields into Hashtables keyed by fixed or caller-given names, with typed values. The ToString
 * overrides build one text line per member, and CommunicationInfo hands its whole text to
 * LogProtector.Protect before returning it.
 */
using System;
using System.Collections;
using System.Net;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Adaptors.Snmp;
using Fenvevo.Core.Security;
using Fenvevo.Core.Security.Protection;
using log4net;

namespace NetAdmin.Agent {
    /// <summary>
    /// Holds the connection details for one device: a raw address, login settings, an SNMP target
    /// and extra device details. IPAddress and SnmpTarget do work when read; the other members
    /// return exactly what was set, including null.
    /// </summary>
    [DataContract]
    public class CommunicationInfo {
        /// <summary>
        /// Backing field for SnmpTarget. The target's own address is filled in from IPAddress on
        /// any read of SnmpTarget while its InetAddress is still null, so this object can change
        /// without its setter being called.
        /// </summary>
        private SnmpTarget _snmpParams;
        private LoginParams _loginParams;
        private AdditionalParams _additionalParams;
        /// <summary>
        /// Static, so every instance shares one logger. It is used only for the debug lines in
        /// ensureIpAddress.
        /// </summary>
        private static ILog Log = LogManager.GetLogger("agent.log");
        /// <summary>
        /// Raw text as set through IPAddress, either a literal address or a host name. The resolved
        /// form is never written back here, so each read of IPAddress resolves a host name again.
        /// </summary>
        private string _ipAddress;
        /// <summary>
        /// Stored and returned as set. ensureIpAddress never reads it; resolution uses only
        /// _ipAddress.
        /// </summary>
        private string _hostName;

        /// <summary>
        /// Returns the address in IPAddress text form. A literal address is parsed directly.
        /// Anything else is treated as a host name and resolved by DNS on every call, with no
        /// caching. No address, or a host name that does not resolve, gives null.
        /// </summary>
        private string ensureIpAddress(string address) {
            // Stays null unless TryParse succeeds or DNS returns at least one address, and null
            // becomes the method's null result.
            IPAddress ipAddress = null ;

            // With no address there is no DNS call and no log line.
            if (address == null) {
                return null;
            }

            // A literal IPv4 or IPv6 address skips DNS entirely, and TryParse has already filled
            // ipAddress.
            if (! System.Net.IPAddress.TryParse(address, out ipAddress)) {
                // Not an IP address, host name may be passed
                IPHostEntry entry = null;
                // Only SocketException is caught below. Any other exception from the lookup
                // reaches the caller of the IPAddress getter.
                try {
                    entry = Dns.GetHostEntry(address);
                } catch (System.Net.Sockets.SocketException) {
                    // An unknown host name is logged below, as one that cannot be resolved.
                }

                // Checks both a null list and an empty one, so an entry with no addresses is
                // logged as unresolved instead of failing on the index below.
                if (entry != null && entry.AddressList != null && entry.AddressList.Length > 0) {
                    // Every returned address is logged, which shows which candidates existed when
                    // the first one is picked.
                    foreach (IPAddress host in entry.AddressList) {
                        Log.Debug("ensureIpAddress: " + address + " => " + host.ToString());
                    }
                    // The first address in DNS order wins, and it may be IPv4 or IPv6. For a host
                    // name that resolves to two addresses, the result is always the one listed
                    // first in AddressList.
                    ipAddress = entry.AddressList[0];    
                } else {
                    Log.Debug("ensureIpAddress: IP address cannot be resolved from host name: " + address);
                }
            }


            // Returns the canonical IPAddress text, which can differ from what was set. For
            // example, the literal 0:0:0:0:0:0:0:1 comes back as ::1.
            return (ipAddress == null) ? null : ipAddress.ToString();
        }


        /// <summary>
        /// May be null; ToString prints "LoginParams: null" in that case.
        /// </summary>
        [DataMember()]
        public LoginParams LoginParams {
            get { return _loginParams; }
            set { _loginParams = value; }
        }

        /// <summary>
        /// Serializing this object reads the getter, so serialization can also trigger a DNS lookup
        /// and set the target's address.
        /// </summary>
        [DataMember()]
        public SnmpTarget SnmpTarget {
            get { 
                // For a host name, IPAddress is read twice here, once in the test and once in the
                // call, so two DNS lookups run. The second lookup supplies the value that is set.
                // When the address cannot be resolved, the target is left without an address.
                if (_snmpParams != null && _snmpParams.InetAddress == null && IPAddress != null) {
                    _snmpParams.SetAddress(IPAddress);
                }
                return _snmpParams; 
            }
            set { _snmpParams = value; }
        }

        [DataMember()]
        public AdditionalParams AdditionalParams {
            get { return _additionalParams; }
            set { _additionalParams = value; }
        }

        /// <summary>
        /// The getter never returns the raw text for a host name. It returns the resolved address,
        /// or null when resolution fails, so a set followed by a get is not a round trip, and
        /// serialization writes the resolved form.
        /// </summary>
        [DataMember()]
        public string IPAddress {
            get { return ensureIpAddress(_ipAddress); }
            set { _ipAddress = value; }
        }

        [DataMember()]
        public string HostName {
            // Plain storage; this has no effect on the IPAddress lookup.
            get { return _hostName; }
            set { _hostName = value; }
        }

        /// <summary>
        /// Builds a multi-line dump of every member. Each read of IPAddress or SnmpTarget can start
        /// a DNS lookup, and reading SnmpTarget can assign the target's address, so logging this
        /// object can change it.
        /// </summary>
        public override string ToString() {
            string result = string.Empty;
            result += "IPAddress: " + IPAddress + Environment.NewLine;
            // Null members are written as explicit "null" lines so that the dump never throws on a
            // missing part.
            if (LoginParams == null) {
                result += "LoginParams: null" + Environment.NewLine;
            } else {
                result += "LoginParams: " + LoginParams.ToString() + Environment.NewLine;
            }

            if (SnmpTarget == null) {
                result += "SnmpTarget: null" + Environment.NewLine;
            } else {
                result += "SnmpTarget: " + Environment.NewLine;
                result += "AuthProtocol: " + SnmpTarget.AuthProtocol + Environment.NewLine;
                result += "Domain: " + SnmpTarget.Domain + Environment.NewLine;
                // If reading HostAddress throws, the empty catch drops only that one line and the
                // rest of the dump goes on.
                try {
                    result += "HostAddress: " + SnmpTarget.HostAddress + Environment.NewLine;
                } catch { }
                result += "InetAddress: " + SnmpTarget.InetAddress + Environment.NewLine;
                result += "Level: " + SnmpTarget.Level + Environment.NewLine;
                result += "Netmask: " + SnmpTarget.Netmask + Environment.NewLine;
                result += "Password: " + SnmpTarget.Password + Environment.NewLine;
                result += "Port: " + SnmpTarget.Port + Environment.NewLine;
                result += "PrivProtocol: " + SnmpTarget.PrivProtocol + Environment.NewLine;
                result += "Protocol: " + SnmpTarget.Protocol + Environment.NewLine;
                result += "ReadCommunity: " + SnmpTarget.ReadCommunity + Environment.NewLine;
                result += "ReceiveBufferSize: " + SnmpTarget.ReceiveBufferSize + Environment.NewLine;
                result += "Retry: " + SnmpTarget.Retry + Environment.NewLine;
                result += "Timeout: " + SnmpTarget.Timeout + Environment.NewLine;
                result += "User: " + SnmpTarget.User + Environment.NewLine;
                result += "WriteCommunity: " + SnmpTarget.WriteCommunity + Environment.NewLine;
            }

            if (AdditionalParams == null) {
                result += "AdditionalParams: null" + Environment.NewLine;
            } else {
                result += "AdditionalParams: " + AdditionalParams.ToString() + Environment.NewLine;
            }

            // Callers get whatever LogProtector.Protect returns for the assembled text, not the
            // raw string built above.
            return LogProtector.Protect((object) result);
        }
    }

    /// <summary>
    /// Login settings for a device. The three strings start empty rather than null, but the setters
    /// accept null, and ToString then prints an empty value.
    /// </summary>
    [DataContract]
    public class LoginParams  {
        private bool _localAuthentication = false;
        private bool _useSSL = false;
        private string _commandCenterPassword = "";
        private string _login = "";
        private string _password = "";

        [DataMemberAttribute()]
        public bool LocalAuthentication {
            get { return _localAuthentication; }
            set { _localAuthentication = value; }
        }
        [DataMemberAttribute()]
       public bool UseSSL {
            get { return _useSSL; }
            set { _useSSL = value; }
        }
       
       [DataMemberAttribute()]
       public string CommandCenterPassword {
           get { return _commandCenterPassword; }
           set { _commandCenterPassword = value; }
       }

       [DataMemberAttribute()]
        public string Login {
            get { return _login; }
            set { _login = value; }
        }
       
       [DataMemberAttribute()]
        public string Password {
            get { return _password; }
            set { _password = value; }
        }
       /// <summary>
       /// Writes one "Name: value" line per member in declaration order. CommunicationInfo.ToString
       /// embeds this text inside its own.
       /// </summary>
       public override string ToString() {
           return string.Empty +
            "LocalAuthentication: " + LocalAuthentication.ToString() + Environment.NewLine +
            "UseSSL: " + UseSSL.ToString() + Environment.NewLine +
            "CommandCenterPassword: " + CommandCenterPassword + Environment.NewLine +
            "Login: " + Login + Environment.NewLine +
            "Password: " + Password + Environment.NewLine;
       }
    }

    /// <summary>
    /// Device capabilities and system details. The initializers give port 9100, general and login
    /// support on, SSL off, and empty MAC and error strings. DataContract deserialization does not
    /// run field initializers, so a member missing from the payload ends up as 0, false or null
    /// instead.
    /// </summary>
    [DataContract]
    public class AdditionalParams {
        private string _macAddress = "";
        private string _errorMessage = "";
        private int _tcpIpPort = 9100;
        private bool _generalSupported = true;
        private bool _sslSupported = false;
        private bool _loginSupported = true;

        // Device system information
        private string systemFirmware;
        private string baseModelName;
        private string serialNumber;
        private string nicFirmwareVersion;

        [DataMemberAttribute()]
        public string MacAddress {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        [DataMemberAttribute()]
        public string ErrorMessage {
            get { return _errorMessage; }
            set { _errorMessage = value; }
        }

        /// <summary>
        /// The default 9100 applies only to instances built with new.
        /// </summary>
        [DataMemberAttribute()]
        public int TcpIpPort {
            get { return _tcpIpPort; }
            set { _tcpIpPort = value; }
        }
        
        [DataMemberAttribute()]
        public bool GeneralSupported {
            get { return _generalSupported; }
            set { _generalSupported = value; }
        }

        [DataMemberAttribute()]
        public bool SslSupported {
            get { return _sslSupported; }
            set { _sslSupported = value; }
        }

        [DataMemberAttribute()]
        public bool LoginSupported {
            get { return _loginSupported; }
            set { _loginSupported = value; }
        }

        [DataMemberAttribute()]
        public string SystemFirmware {
            get { return systemFirmware; }
            set { systemFirmware = value; }
        }

        [DataMemberAttribute()]
        public string BaseModelName {
            get { return baseModelName; }
            set { baseModelName = value; }
        }

        [DataMemberAttribute()]
        public string SerialNumber {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        [DataMemberAttribute()]
        public string NicFirmwareVersion {
            get { return nicFirmwareVersion; }
            set { nicFirmwareVersion = value; }
        }

        [DataMemberAttribute()]
        public string MOID { get; set; }

        [DataMemberAttribute()]
        public string BrandName { get; set; }

        /// <summary>
        /// Lists ten members, one per line; MOID and BrandName are not included in this text.
        /// </summary>
        public override string ToString() {
            string result = string.Empty;
            result += "MacAddress: " + MacAddress + Environment.NewLine;
            result += "ErrorMessage: " + ErrorMessage + Environment.NewLine;
            result += "TcpIpPort: " + TcpIpPort + Environment.NewLine;
            result += "GeneralSupported: " + GeneralSupported.ToString() + Environment.NewLine;
            result += "SslSupported: " + SslSupported.ToString() + Environment.NewLine;
            result += "LoginSupported: " + LoginSupported.ToString() + Environment.NewLine;
            result += "SystemFirmware: " + SystemFirmware + Environment.NewLine;
            result += "BaseModelName: " + BaseModelName + Environment.NewLine;
            result += "SerialNumber: " + SerialNumber + Environment.NewLine;
            result += "NicFirmwareVersion: " + NicFirmwareVersion + Environment.NewLine;
            return result;
        }
    }

    /// <summary>
    /// Outcome of loading a feature: a result code, an authentication error kind, the feature
    /// bytes, and a flag about reading passwords.
    /// </summary>
    [DataContract]
    public class LoadFeatureResult {
        private LoadResult result;
        private AuthenticationErrorType authError;
        /// <summary>
        /// Exposed through Feature by reference, so changes a caller makes to the array are seen by
        /// this object.
        /// </summary>
        private byte[] feature;
        /// <summary>
        /// Backs the singular CannotReadPassword member; the serialized name comes from the
        /// property, not from this field.
        /// </summary>
        private bool cannotReadPasswords;

        [DataMember()]
        public LoadResult Result {
            get { return result; }
            set { result = value; }
        }

        [DataMember()]
        public AuthenticationErrorType AuthenticationErrorType {
            get { return authError; }
            set { authError = value; }
        }

        [DataMember()]
        public byte[] Feature {
            get { return feature; }
            set { feature = value; }
        }

        [DataMember()]
        public bool CannotReadPassword {
            get { return cannotReadPasswords; }
            set { cannotReadPasswords = value; }
        }

    }

    /// <summary>
    /// Carries the same members as LoadFeatureResult plus FeaturesList. Both arrays are handed out
    /// by reference.
    /// </summary>
    [DataContract]
    public class LoadFeatureResultEx {
        private LoadResult result;
        private AuthenticationErrorType authError;
        private byte[] feature;
        private MultiSetFeatureEnum[] featuresList;
        private bool cannotReadPasswords;

        [DataMember()]
        public LoadResult Result {
            get { return result; }
            set { result = value; }
        }

        [DataMember()]
        public AuthenticationErrorType AuthenticationErrorType {
            get { return authError; }
            set { authError = value; }
        }

        [DataMember()]
        public byte[] Feature {
            get { return feature; }
            set { feature = value; }
        }

        [DataMember()]
        public MultiSetFeatureEnum[] FeaturesList {
            get { return featuresList; }
            set { featuresList = value; }
        }

        [DataMember()]
        public bool CannotReadPassword {
            get { return cannotReadPasswords; }
            set { cannotReadPasswords = value; }
        }

    }

    /// <summary>
    /// Outcome of checking a file, with the features reported as missing. MissedFeatures may be
    /// null.
    /// </summary>
    [DataContract]
    public class CheckFileResult {
        private TemplateFileEnumEx result;
        private MultiSetFeatureEnum[] missedFeatures;

        [DataMember()]
        public TemplateFileEnumEx Result {
            get { return result; }
            set { result = value; }
        }

        [DataMember()]
        public MultiSetFeatureEnum[] MissedFeatures {
            get { return missedFeatures; }
            set { missedFeatures = value; }
        }

    }

    /// <summary>
    /// Requested change to a user's login or password on a device. Equality and hashing use all
    /// five members.
    /// </summary>
    [DataContract]
    public class UserUpdateParams {
        private string oldLogin ;
        private string newLogin ;
        private string newPassword ;
        private bool isPasswordChanged ;
        private string deviceId ;

        [DataMember()]
        public string OldLogin {
            get { return oldLogin; }
            set { oldLogin = value; }
        }

        [DataMember()]
        public string NewLogin {
            get { return newLogin; }
            set { newLogin = value; }
        }

        [DataMember()]
        public string NewPassword {
            get { return newPassword; }
            set { newPassword = value; }
        }

        [DataMember()]
        public bool IsPasswordChanged {
            get { return isPasswordChanged; }
            set { isPasswordChanged = value; }
        }

        [DataMember()]
        public string DeviceId {
            get { return deviceId; }
            set { deviceId = value; }
        }

        /// <summary>
        /// Folds each member into a running value with multiplier 31, in the order DeviceId,
        /// IsPasswordChanged, NewLogin, NewPassword, OldLogin. A null string adds 0, and the bool
        /// adds 0 or 1. With every member null or false, the value goes 1 to 31, 961, 29791,
        /// 923521, then 28629151. Overflow wraps silently under the default unchecked context. All
        /// members are mutable, so changing one after the object is used as a hash key loses it in
        /// that collection.
        /// </summary>
        public override int GetHashCode() {
            int prime = 31;
            int result = 1;
            result = prime * result + ((DeviceId == null) ? 0 : DeviceId.GetHashCode());
            result = prime * result + IsPasswordChanged.GetHashCode();
            result = prime * result + ((NewLogin == null) ? 0 : NewLogin.GetHashCode());
            result = prime * result + ((NewPassword == null) ? 0 : NewPassword.GetHashCode());
            result = prime * result + ((OldLogin == null) ? 0 : OldLogin.GetHashCode());
            return result;
        }

        /// <summary>
        /// Matches GetHashCode member for member, so equal objects always hash alike.
        /// </summary>
        public override bool Equals(object obj) {
            // Reference comparison, because this type does not overload ==.
            if (this == obj) {
                return true;
            }
            if (obj == null) {
                return false;
            }
            // Requires the exact same runtime type, so an instance of a derived type never equals
            // a base instance.
            if (GetType() != obj.GetType()) {
                return false;
            }
            UserUpdateParams other = (UserUpdateParams) obj;
            // Two null DeviceIds count as equal. Non-null strings compare ordinally and
            // case-sensitively, and the same pattern repeats for the three other strings below.
            if (DeviceId == null) {
                if (other.DeviceId != null)
                    return false;
            } else {
                if (!DeviceId.Equals(other.DeviceId)) {
                    return false;
                }
            }
            if (!IsPasswordChanged.Equals(other.IsPasswordChanged)) {
                return false;
            }
            if (NewLogin == null) {
                if (other.NewLogin != null)
                    return false;
            } else if (!NewLogin.Equals(other.NewLogin))
                return false;
            if (NewPassword == null) {
                if (other.NewPassword != null)
                    return false;
            } else if (!NewPassword.Equals(other.NewPassword))
                return false;
            if (OldLogin == null) {
                if (other.OldLogin != null)
                    return false;
            } else if (!OldLogin.Equals(other.OldLogin))
                return false;
            return true;
        }

        /// <summary>
        /// Prints every member in one bracketed line, in a different order from the one used for
        /// hashing.
        /// </summary>
        public override string ToString() {
            return "UserUpdateParams [OldLogin=" + OldLogin + ", NewLogin=" + NewLogin + ", NewPassword="
                    + NewPassword + ", IsPasswordChanged=" + IsPasswordChanged + ", DeviceId=" + DeviceId + "]";
        }
    }

    /// <summary>
    /// One property's outcome: an id, an error code and text, a type code, a value as text, an
    /// index array and an exception type code. Index is returned by reference.
    /// </summary>
    [DataContract]
    public class Result {
        private int _propertyId;
        private string _errorString;
        private int _error;
        private int _type;
        private string _value;
        private int[] _index;
        private int _exceptionType;

        [DataMember()]
        public int PropertyId {
            get { return _propertyId; }
            set { _propertyId = value; }
        }

        [DataMember()]
        public string ErrorString {
            get { return _errorString; }
            set { _errorString = value; }
        }

        [DataMember()]
        public int Error {
            get { return _error; }
            set { _error = value; }
        }

        [DataMember()]
        public int Type {
            get { return _type; }
            set { _type = value; }
        }

        [DataMember()]
        public string Value {
            get { return _value; }
            set { _value = value; }
        }

        [DataMember()]
        public int[] Index {
            get { return _index; }
            set { _index = value; }
        }

        [DataMember()]
        public int ExceptionType {
            get { return _exceptionType; }
            set { _exceptionType = value; }
        }
    }

    /// <summary>
    /// Results may be null, since nothing here sets it.
    /// </summary>
    [DataContract]
    public class PropertyServiceResponse {
        [DataMember()]
        public Result[] Results { get; set; }
        [DataMember()]
        public OperationResultEnum OperationResult { get; set; }
        [DataMember()]
        public string ErrorDescription { get; set; }
    }

    /// <summary>
    /// SNMP connection settings. The five members marked IsRequired (version, address, port,
    /// timeout and retry) must be present when deserializing, or deserialization fails.
    /// </summary>
    [DataContract]
    public class SnmpParams {
        private int _snmpVersion;
        private string _address;
        private string _readCommunity;
        private string _writeCommunity;
        private int _port;
        private int _timeout;
        private int _retry;
        private int _securityLevel;
        private string _userName;
        private string _userPassword;
        private string _hash;
        private string _encryption;

        [DataMember(IsRequired = true)]
        public int SnmpVersion {
            get { return _snmpVersion; }
            set { _snmpVersion = value; }
        }

        [DataMember(IsRequired = true)]
        public string Address {
            get { return _address; }
            set { _address = value; }
        }

        [DataMember()]
        public string ReadCommunity {
            get { return _readCommunity; }
            set { _readCommunity = value; }
        }

        [DataMember()]
        public string WriteCommunity {
            get { return _writeCommunity; }
            set { _writeCommunity = value; }
        }

        [DataMember(IsRequired = true)]
        public int Port {
            get { return _port; }
            set { _port = value; }
        }

        [DataMember(IsRequired = true)]
        public int Timeout {
            get { return _timeout; }
            set { _timeout = value; }
        }

        [DataMember(IsRequired = true)]
        public int Retry {
            get { return _retry; }
            set { _retry = value; }
        }

        [DataMember()]
        public int SecurityLevel {
            get { return _securityLevel; }
            set { _securityLevel = value; }
        }

        [DataMember()]
        public string UserName {
            get { return _userName; }
            set { _userName = value; }
        }

        [DataMember()]
        public string UserPassword {
            get { return _userPassword; }
            set { _userPassword = value; }
        }

        [DataMember()]
        public string Hash {
            get { return _hash; }
            set { _hash = value; }
        }

        [DataMember()]
        public string Encryption {
            get { return _encryption; }
            set { _encryption = value; }
        }

        /// <summary>
        /// Builds a new table on every call, so the fixed keys never collide. The table holds five
        /// common keys, then 2 more for version 1 (7 in all) or 5 more for version 3 (10 in all).
        /// Null strings such as a missing community are stored as null values. Example: version 2
        /// with a read community becomes version 1 and yields snmp-readcomm and snmp-writecomm,
        /// with no v3 keys.
        /// </summary>
        public Hashtable ConvertToHashtable() {
            Hashtable property = new Hashtable();
            // A version outside 1..3, and 2, which goes as SNMPv1 with the community strings, is
            // forced to 1. This also overwrites the field, so the object reports version 1 from then
            // on.
            if ((_snmpVersion <= 0) || (_snmpVersion == 2) || (_snmpVersion > 3))
                _snmpVersion = 1;
            // After the normalization above only 1 or 3 can remain, so the else branch here is
            // reached only for version 3.
            SnmpWrapper.ProtocolVersion version = 0;
            // Only 1 maps to Version1, and 3 to Version3.
            if (_snmpVersion == 1)
                version = SnmpWrapper.ProtocolVersion.Version1;
            else
                version = SnmpWrapper.ProtocolVersion.Version3;
            property.Add("snmp-version", version);
            property.Add("address", _address);
            property.Add("snmp-port", _port);
            property.Add("snmp-timeout", _timeout);
            property.Add("snmp-retry", _retry);

            // Version 1 gets the community strings and version 3 gets the user-based settings.
            if (_snmpVersion == 1) {
                property.Add("snmp-readcomm", _readCommunity);
                property.Add("snmp-writecomm", _writeCommunity);
            } else if (_snmpVersion == 3) {
                property.Add("snmp-v3-usr", _userName);
                property.Add("snmp-v3-pwd", _userPassword);
                // SecurityLevel 1 gives AuthNoPriv and 2 gives AuthPriv. Any other value,
                // including 0, negatives and 3, gives NoAuthNoPriv.
                SnmpWrapper.SecLevel level = 0;
                if (_securityLevel == 1)
                    level = SnmpWrapper.SecLevel.AuthNoPriv;
                else
                    if (_securityLevel == 2)
                        level = SnmpWrapper.SecLevel.AuthPriv;
                    else
                        level = SnmpWrapper.SecLevel.NoAuthNoPriv;
                property.Add("snmp-v3-level", level);
                SnmpWrapper.AuthProtocol authentication = 0;
                // Only the exact, case-sensitive text MD5 selects Md5. A null hash, "md5" or any
                // other text gives Sha.
                if ("MD5".Equals(_hash))
                    authentication = SnmpWrapper.AuthProtocol.Md5;
                else
                    authentication = SnmpWrapper.AuthProtocol.Sha;
                property.Add("snmp-v3-hash", authentication);

                SnmpWrapper.PrivProtocol privacy = 0;
                // Likewise, only the exact text AES selects Aes; null or any other text gives Des.
                if ("AES".Equals(_encryption))
                    privacy = SnmpWrapper.PrivProtocol.Aes;
                else
                    privacy = SnmpWrapper.PrivProtocol.Des;
                property.Add("snmp-v3-encryption", privacy);

            }
            return property;
        }
    }

    /// <summary>
    /// A name, a type tag and a value, all as text and all required on deserialization.
    /// Property.ConvertParametersToHashtable reads the type tag to decide how to parse the value.
    /// </summary>
    [DataContract]
    public class Parameter {
        private string _name;
        private string _type;
        private string _value;

        [DataMember(IsRequired=true)]
        public string Name {
            get { return _name; }
            set { _name = value; }
        }

        [DataMember(IsRequired = true)]
        public string Type {
            get { return _type; }
            set { _type = value; }
        }

        [DataMember(IsRequired = true)]
        public string Value {
            get { return _value; }
            set { _value = value; }
        }
    }

    /// <summary>
    /// A property id with an optional value and an optional parameter list; only Id is required.
    /// </summary>
    [DataContract]
    public class Property {
        private int _id;
        private Parameter _value;
        private Parameter[] _parameters;

        [DataMember(IsRequired = true)]
        public int Id {
            get { return _id; }
            set { _id = value; }
        }

        [DataMember()]
        public Parameter Value {
            get { return _value; }
            set { _value = value; }
        }

        [DataMember()]
        public Parameter[] Parameters {
            get { return _parameters; }
            set { _parameters = value; }
        }

        /// <summary>
        /// Returns null, not an empty table, when there are no parameters, so callers must check
        /// for null. Null entries are skipped. A null Type, an unparsable number, a null Name or a
        /// repeated Name throws and ends the whole conversion. Type tags match case-insensitively,
        /// and exact names are tested before substring matches. For example, a type named
        /// long-integer contains "integer" and becomes an int before any long rule is reached.
        /// </summary>
        public Hashtable ConvertParametersToHashtable() {
            Hashtable propertyHashtable = null;
            if (_parameters == null || _parameters.Length == 0) {
                return propertyHashtable;
            }

            propertyHashtable = new Hashtable();

            for (int i = 0; i < _parameters.Length; i++) {
                Parameter parameter = _parameters[i];
                if (parameter != null) {
                    // Exact "string" is tested first, so "string-array" is still free to reach the
                    // split branch below instead of the broader Contains("string") test.
                    if (parameter.Type.Equals("string", StringComparison.OrdinalIgnoreCase)) {
                        propertyHashtable.Add(parameter.Name, parameter.Value);
                    } else if (parameter.Type.Equals("string-array", StringComparison.OrdinalIgnoreCase)) {
                        // Split on '~' keeps empty pieces: "a~b~" gives three values, the last one
                        // empty, and an empty Value gives one empty string.
                        string[] values = parameter.Value.Split('~');
                        propertyHashtable.Add(parameter.Name, values);
                    } else if (parameter.Type.ToLower().Contains("string")) {
                        propertyHashtable.Add(parameter.Name, parameter.Value);
                    } else if (parameter.Type.Equals("integer", StringComparison.OrdinalIgnoreCase)) {
                        propertyHashtable.Add(parameter.Name, int.Parse(parameter.Value));
                    } else if (parameter.Type.Equals("integer-array", StringComparison.OrdinalIgnoreCase)) {
                        // Each piece must parse as an int, so a trailing '~' leaves an empty piece
                        // that throws a FormatException.
                        string[] values = parameter.Value.Split('~');
                        int[] intValues = new int[values.Length];
                        for (int k = 0; k < values.Length; k++) {
                            intValues[k] = int.Parse(values[k]);
                        }
                        propertyHashtable.Add(parameter.Name, intValues);
                    } else if (parameter.Type.ToLower().Contains("integer")) {
                        propertyHashtable.Add(parameter.Name, int.Parse(parameter.Value));
                    } else if (parameter.Type.Equals("long", StringComparison.OrdinalIgnoreCase)) {
                        // int.Parse, long.Parse, float.Parse and double.Parse here use the current
                        // culture's number format.
                        propertyHashtable.Add(parameter.Name, long.Parse(parameter.Value));
                    } else if (parameter.Type.ToLower().Contains("long")) {
                        // Only a type that contains "long" without being exactly long reaches this
                        // branch. For snmp-timeout, type "long" gives a long at the branch above,
                        // while a type such as "long-value" gives an int here.
                        if (parameter.Name.Equals("snmp-timeout")) {
                            propertyHashtable.Add(parameter.Name, int.Parse(parameter.Value));
                        } else {
                            propertyHashtable.Add(parameter.Name, long.Parse(parameter.Value));
                        }
                    } else if (parameter.Type.Equals("float", StringComparison.OrdinalIgnoreCase)) {
                        propertyHashtable.Add(parameter.Name, float.Parse(parameter.Value));
                    } else if (parameter.Type.ToLower().Contains("float")) {
                        propertyHashtable.Add(parameter.Name, float.Parse(parameter.Value));
                    } else if (parameter.Type.Equals("double", StringComparison.OrdinalIgnoreCase)) {
                        propertyHashtable.Add(parameter.Name, double.Parse(parameter.Value));
                    } else if (parameter.Type.ToLower().Contains("double")) {
                        propertyHashtable.Add(parameter.Name, double.Parse(parameter.Value));
                    } else {
                        propertyHashtable.Add(parameter.Name, parameter.Value);
                    }
                }
            }
            return propertyHashtable;
        }
    }

    /// <summary>
    /// One discovered device: identity and naming fields, brand and model details, optional SNMP
    /// discovery info and property results. Only MoId is required on deserialization.
    /// </summary>
    [DataContract]
    public class DiscoveryData {
        private string _moId;
        private string _moType;
        private string _moName;
        private string _macAddress;
        private string _brandName;
        private string _modelName;
        private string _baseModelName;
        private string _serialNumber;
        /// <summary>
        /// Explicitly null until set, and may be left null on serialization.
        /// </summary>
        private SnmpDiscoveryInfo _info = null;

        [DataMember(IsRequired=true)]
        public string MoId {
            get { return _moId; }
            set { _moId = value; }
        }

        [DataMember()]
        public string MoType {
            get { return _moType; }
            set { _moType = value; }
        }

        [DataMember()]
        public string MoName {
            get { return _moName; }
            set { _moName = value; }
        }

        [DataMember()]
        public string MacAddress {
            get { return _macAddress; }
            set { _macAddress = value; }
        }

        [DataMember()]
        public string BrandName {
            get { return _brandName; }
            set { _brandName = value; }
        }

        [DataMember()]
        public string ModelName {
            get { return _modelName; }
            set { _modelName = value; }
        }

        [DataMember()]
        public string BaseModelName {
            get { return _baseModelName; }
            set { _baseModelName = value; }
        }

        [DataMember()]
        public string SerialNumber {
            get { return _serialNumber; }
            set { _serialNumber = value; }
        }

        [DataMember()]
        public SnmpDiscoveryInfo SnmpDiscoveryInfo {
            get { return _info; }
            set { _info = value; }
        }

        /// <summary>
        /// An auto-property that is null until assigned, holding the same Result items that
        /// PropertyServiceResponse uses.
        /// </summary>
        [DataMember()]
        public Result[] Properties { get; set; }
    }
}
