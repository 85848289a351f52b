/*
 * Declares the enumerations that the agent's WCF contracts exchange, each marked as a data
 * contract so DataContractSerializer can send it. Every member carries [EnumMember] with no Value,
 * so the member name is what goes on the wire: renaming a member breaks existing clients. The
 * integer values follow declaration order from zero, so inserting or reordering members shifts
 * them for any code that stores or casts the numbers. Serializing a value that has no matching
 * [EnumMember] fails, so a new member needs the attribute too.
 */
using System.Runtime.Serialization;

# region Namespace definition

namespace NetAdmin.Agent
{
    /// <summary>
    /// SUCCESS is the only non-error member; the other three sort failures into credential,
    /// communication and other causes.
    /// </summary>
    [DataContract(Name = "LoadResult")]
    public enum LoadResult
    {
        [EnumMember]
        AUTHENTICATION_ERROR,
        [EnumMember]
        COMMUNICATION_ERROR,
        [EnumMember]
        UNEXPECTED_ERROR,
        [EnumMember]
        SUCCESS
    }

    /// <summary>
    /// The contract name MultiSetFeature differs from the CLR name, so the wire schema and clients
    /// use MultiSetFeature rather than MultiSetFeatureEnum.
    /// </summary>
    [DataContract(Name = "MultiSetFeature")]
    public enum MultiSetFeatureEnum
    {
        [EnumMember]
        SystemSettings,
        [EnumMember]
        NetworkSettings,
        [EnumMember]
        DefaultSettings,
        [EnumMember]
        AuthSettings,
        [EnumMember]
        UserList,
        [EnumMember]
        AddressBook,
        [EnumMember]
        DocumentBox,
        [EnumMember]
        NetworkGroups,
        [EnumMember]
        VMB,
        [EnumMember]
        AccountList,
        [EnumMember]
        DeviceAccountsSettings,
        [EnumMember]
        RemoteSettings
    }

    /// <summary>
    /// OK is the only success member; INCORRECT_DEVICE and DEVICE_NOT_CONNECTED are kept apart from
    /// the catch-all GENERAL_ERROR.
    /// </summary>
    [DataContract(Name = "OperationResult")]
    public enum OperationResultEnum
    {
        [EnumMember]
        OK,
        [EnumMember]
        INCORRECT_DEVICE,
        [EnumMember]
        DEVICE_NOT_CONNECTED,
        [EnumMember]
        GENERAL_ERROR
    }

    /// <summary>
    /// NOT_INSTALLED is declared first, so it is value 0 and is what an unset field of this type
    /// holds.
    /// </summary>
    [DataContract(Name = "OptionFunctionStatus")]
    public enum OptionFunctionStatus
    {
        [EnumMember]
        NOT_INSTALLED,
        [EnumMember]
        INSTALLED
    }

    [DataContract(Name = "OptionalFunctionType")]
    public enum OptionalFunctionType
    {
        [EnumMember]
        DATA_SECURITY_KIT,
        [EnumMember]
        PRINTED_DOCUMENT_GUARD_KIT,
        [EnumMember]
        INTERNET_FAX_KIT,
        [EnumMember]
        CARD_AUTHENTICATION_KIT,
        [EnumMember]
        UG_33,
        [EnumMember]
        UG_34,
        [EnumMember]
        DATA_SECURITY_KIT_F,
        [EnumMember]
        SCAN_EXTENSION_KIT
    }

    /// <summary>
    /// There are 42 members, running from OTHER_PROTOCOLS = 0 to IPsec_IKEv2_RFC8247 = 41 in
    /// declaration order; for example IPSEC_RULE1 is 11 and IPSEC_RULE10 is 20.
    /// </summary>
    [DataContract(Name = "Protocol")]
    public enum Protocol
    {
        [EnumMember]
        OTHER_PROTOCOLS,
        [EnumMember]
        IEEE8021X,
        [EnumMember]
        DSM_SCAN,
        [EnumMember]
        THINPRINT,
        [EnumMember]
        HTTPS_IPP_OVER_SSL,
        [EnumMember]
        ENHANCED_WSD_OVER_SSL,
        [EnumMember]
        ESCL,
        [EnumMember]
        REST,
        [EnumMember]
        WI_FI,
        [EnumMember]
        RFB_SSL,
        [EnumMember]
        ENHANCED_RFB_SSL,
        [EnumMember]
        IPSEC_RULE1,
        [EnumMember]
        IPSEC_RULE2,
        [EnumMember]
        IPSEC_RULE3,
        [EnumMember]
        IPSEC_RULE4,
        [EnumMember]
        IPSEC_RULE5,
        [EnumMember]
        IPSEC_RULE6,
        [EnumMember]
        IPSEC_RULE7,
        [EnumMember]
        IPSEC_RULE8,
        [EnumMember]
        IPSEC_RULE9,
        [EnumMember]
        IPSEC_RULE10,
        [EnumMember]
        SSL_TLS_4,
        [EnumMember]
        SSL_TLS_C,
        [EnumMember]
        TCPIP_HTTP_S,
        [EnumMember]
        RP_HTTPS,
        [EnumMember]
        IPP_S,
        [EnumMember]
        FTP_S,
        [EnumMember]
        CERTPROV_GPF,
        /// <summary>
        /// The leading underscore is part of the serialized name, because a C# identifier cannot
        /// start with a digit.
        /// </summary>
        [EnumMember]
        _802_1x_EAP_TLS,
        [EnumMember]
        _802_1x_PEAP_MSCHAPv2,
        [EnumMember]
        _802_1x_PEAP_TLS,
        [EnumMember]
        NetworkSql,
        [EnumMember]
        NetworkLdap,
        [EnumMember]
        NetworkEmail,
        [EnumMember]
        RP_HTTP,
        [EnumMember]
        TCPIP_HTTP,
        [EnumMember]
        IPP,
        [EnumMember]
        FTP,
        [EnumMember]
        HTTPS_CLIENT,
        [EnumMember]
        IPsec_IKEv1,
        [EnumMember]
        IPsec_IKEv2_RFC7296,
        [EnumMember]
        IPsec_IKEv2_RFC8247
    }

    [DataContract(Name = "Protocol")]
    public enum ProtocolEnum
    {
        [EnumMember]
        Tcp,
        [EnumMember]
        Ipps
    }

    /// <summary>
    /// NO is value 0, so an unset reboot option means no reboot.
    /// </summary>
    [DataContract(Name = "RebootOption")]
    public enum RebootOptionEnum
    {
        [EnumMember]
        NO,
        [EnumMember]
        NETWORK_YES,
        [EnumMember]
        DEVICE_YES,
        [EnumMember]
        NETWORK_AUTO,
        [EnumMember]
        DEVICE_AUTO
    }

    [DataContract(Name = "Status")]
    public enum StatusEnum
    {
        [EnumMember]
        NoAuthentificated,
        [EnumMember]
        Success,
        [EnumMember]
        Error
    }

    [DataContract(Name = "TemplateFile")]
    public enum TemplateFileEnum
    {
        [EnumMember]
        OK,
        [EnumMember]
        INVALID,
        [EnumMember]
        NO_FEATURE
    }

    /// <summary>
    /// The first three members match TemplateFileEnum in name and order, so OK, INVALID and
    /// NO_FEATURE are 0 to 2 in both types and an integer cast between them keeps their meaning;
    /// NOT_ALL_FEATURES = 3 exists only here.
    /// </summary>
    [DataContract(Name = "TemplateFileEx")]
    public enum TemplateFileEnumEx
    {
        [EnumMember]
        OK,
        [EnumMember]
        INVALID,
        [EnumMember]
        NO_FEATURE,
        [EnumMember]
        NOT_ALL_FEATURES
    }

    /// <summary>
    /// With no Name given, the contract name is the type name UpgradeStatus. NotAvailable is 0 and
    /// is the default, Upgrading is 1, Success is 2, and the members from 3 to 13 (UnknownError)
    /// each name a kind of failure.
    /// </summary>
    [DataContract]
    public enum UpgradeStatus
    {
        [EnumMember]
        NotAvailable,
        [EnumMember]
        Upgrading,
        [EnumMember]
        Success,
        [EnumMember]
        AuthenticationError,
        [EnumMember]
        DeviceStatusError,
        [EnumMember]
        SendingUpgradeCommandError,
        [EnumMember]
        SnmpVersionCheckError,
        [EnumMember]
        NoResponseError,
        [EnumMember]
        DeviceCannotReadFileError,
        [EnumMember]
        MasterFileFormatError,
        [EnumMember]
        MasterFileVersionError,
        [EnumMember]
        FirmwareFileCorruptError,
        [EnumMember]
        CannotWriteFirmwareError,
        [EnumMember]
        UnknownError
    }

}

# endregion
