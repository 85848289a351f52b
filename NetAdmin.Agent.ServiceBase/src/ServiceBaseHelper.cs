/*
 * Translates the agent's CommunicationInfo into the device library's connection and adaptor
 * settings, and registers devices in the shared connection cache and the in-memory device
 * database. It also checks whether a device at an address is reachable and is the one expected.
 * GetConnectionInfo is the base mapping; GetAdaptorParams, AddDeviceToCache and GetDeviceID build
 * on it. GetAdaptorParams also queries the device for missing firmware versions and writes them
 * back into the given CommunicationInfo before deriving SOAP settings from them. The overloads
 * without a log parameter use the shared agent log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Fenvevo.Device.Controllers.DeviceController;
using Fenvevo.Device.Services.DeviceConnection;
using Fenvevo.Device.Services.DeviceConnection.ValueObjects;
using Fenvevo.Core.Adaptors;
using Fenvevo.Core.Adaptors.Soap;
using Fenvevo.Core.Adaptors.Snmp;
using log4net;
using Fenvevo.Device.Services.SnmpDiscovery;
using Fenvevo.Device.Data.DeviceInfoData;

namespace NetAdmin.Agent.ServiceBase
{
    # region ServiceBaseHelper Class

    public static class ServiceBaseHelper
    {
        /// <summary>
        /// Used by the overloads that take no log argument, and directly by IsDeviceConnected,
        /// CheckDevice and isSoapSupported.
        /// </summary>
        internal static ILog log = LogManager.GetLogger("agent.log");

    	#region public AdaptorParams GetAdaptorParams(CommunicationInfo device, ILog log)
        /// <summary>
        /// Gets the adaptor params from the CommunicationInfo object.
        /// </summary>
        /// <param name="device">CommunicationInfo object.</param>
        /// <param name="log">wpNetAdmin log.</param>
        /// <returns>AdaptorParams object.</returns>
        public static AdaptorParams GetAdaptorParams(CommunicationInfo device, ILog log)
        {
            // Only the logging is guarded here. A null device is logged and then fails with
            // NullReferenceException at device.IPAddress below.
            try
            {
                log.Debug("ServiceBase.GetAdaptorParams.device: ");

                if (device == null)
                {
                    log.Debug("ServiceBase.GetAdaptorParams.device: IS NULLLLLL");
                }
                else
                {
                    log.Debug(device.ToString());
                }
            }
            catch (Exception e)
            {
                log.Debug("ServiceBase.GetAdaptorParams.e.Message " + e.Message );
                log.Debug("ServiceBase.GetAdaptorParams.e.StackTrace " + e.StackTrace);
            }

            AdaptorParams retVal = new AdaptorParams(device.IPAddress);
            
            // FTP, login, SNMP and TCP settings are copied from the mapped connection. SOAP
            // settings are added last because they depend on the firmware fields filled in
            // between.
            Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo connectionInfo = GetConnectionInfo(device, log);
            retVal.AdaptorFtpParams = connectionInfo.getFtpParams();
            retVal.AdaptorLoginParams = connectionInfo.getLoginParams();
            retVal.AdaptorSnmpParams = connectionInfo.getSnmpParams();
            retVal.AdaptorTcpParams = connectionInfo.getTcpParams();

            // Firmware is read from the device only when it is missing, the model is known and it
            // is not a local USB device. The value is stored back into device.AdditionalParams, so
            // a later call with the same object skips the query. Unlike the NIC query below, an
            // exception here is not caught and reaches the caller.
            if (string.IsNullOrEmpty(device.AdditionalParams.SystemFirmware) &&
                device.AdditionalParams.BaseModelName != null &&
                !device.AdditionalParams.BaseModelName.Contains("LOCALUSBDEVICE"))
            {
                RequestResult requestRes = (RequestResult)DeviceController.GetController(
                    device.AdditionalParams.BaseModelName, retVal).GetProperty(
                        5014) ;
                if (requestRes.getValue() != null)
                {
                    device.AdditionalParams.SystemFirmware = requestRes.getValue().ToString();
                    log.Debug("ServiceBase.GetAdaptorParams.SystemFirmware " + device.AdditionalParams.SystemFirmware);
                }
            }

            try
            {
                // Same fill-in rule for the NIC firmware, but a failure is only logged and the
                // params are still returned.
                if (string.IsNullOrEmpty(device.AdditionalParams.NicFirmwareVersion) &&
                    device.AdditionalParams.BaseModelName != null &&
                    !device.AdditionalParams.BaseModelName.Contains("LOCALUSBDEVICE"))
                {
                    RequestResult requestRes = (RequestResult)DeviceController.GetController(
                        device.AdditionalParams.BaseModelName, retVal).GetProperty(
                            5019);
                    if (requestRes.getValue() != null)
                    {
                        device.AdditionalParams.NicFirmwareVersion = requestRes.getValue().ToString();
                        log.Debug("ServiceBase.GetAdaptorParams.NicFirmwareVersion " + device.AdditionalParams.NicFirmwareVersion);
                    }
                }
            }
            catch ( Exception e )
            {
                log.Error( "ServiceBase.GetAdaptorParams.NicFirmwareVersion exception caught:", e );
            }

            // GetSoapParams reads SystemFirmware and NicFirmwareVersion, so it has to run after
            // both fill-ins above.
            retVal.AdaptorSoapParams = GetSoapParams(device);

            return retVal;
        }
        #endregion

        #region public ConnectionInfo GetConnectionInfo(CommunicationInfo device)
        /// <summary>
        /// Gets the connection info.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns></returns>
        public static Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo GetConnectionInfo(CommunicationInfo device, ILog log)
        {
            // Starts from the library's default connection and overlays the device's values; any
            // field not set below keeps its default.
            Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo retVal = DeviceConnection.Instance.GetDefautConnection();
            retVal.IpAddress = device.IPAddress;
            // An empty or null BaseModelName leaves the default connection's model name in place.
            if (!string.IsNullOrEmpty(device.AdditionalParams.BaseModelName))
            {
                retVal.ModelName = device.AdditionalParams.BaseModelName;
            }
            // Login, password and command-center password come from LoginParams, and
            // LoginParams.UseSSL also sets UseSSL on the WSDL settings.
            retVal.Login.UserAccessLogin = device.LoginParams.Login;
            retVal.NicFirmware = device.AdditionalParams.NicFirmwareVersion;
            retVal.Login.UserAccessPassword = device.LoginParams.Password;
            retVal.Settings.CommandCenterPassword = device.LoginParams.CommandCenterPassword;
            retVal.Wsdl.UseSSL = device.LoginParams.UseSSL;

            // Local authentication maps to NetworkLocal; anything else maps to NetworkRemote.
            retVal.Login.AuthenticateMode = (device.LoginParams.LocalAuthentication) ?
                ConnectionLoginInfo.AuthenticateModeValues.NetworkLocal :
                ConnectionLoginInfo.AuthenticateModeValues.NetworkRemote;

            retVal.EnableNetwork = true;
            // SNMPv3 is switched on only when the target protocol is V3, but the community strings
            // are copied either way.
            retVal.Settings.IsUseSnmpV3 = device.SnmpTarget.Protocol == SnmpWrapper.ProtocolVersion.V3;
            retVal.Settings.ReadCommunity = device.SnmpTarget.ReadCommunity;
            retVal.Settings.SnmpRetries = device.SnmpTarget.Retry;
            // SnmpTarget.Timeout is divided by 1000, so 5000 becomes 5.
            retVal.Settings.SnmpTimeout = device.SnmpTarget.Timeout / 1000;
            // Authentication is on for AuthNoPriv and AuthPriv, and encryption only for AuthPriv.
            // Any auth protocol other than Sha maps to MD5, and any privacy protocol other than
            // Aes maps to DES.
            retVal.Settings.V3Authentication = device.SnmpTarget.Level == SnmpWrapper.SecLevel.AuthNoPriv ||
                                     device.SnmpTarget.Level == SnmpWrapper.SecLevel.AuthPriv;
            retVal.Settings.V3AuthenticationMethod = device.SnmpTarget.AuthProtocol == SnmpWrapper.AuthProtocol.Sha ?
                                               Fenvevo.Core.Adaptors.Snmp.SnmpParams.AuthProtocol.SHA : Fenvevo.Core.Adaptors.Snmp.SnmpParams.AuthProtocol.MD5;

            retVal.Settings.V3Encryption = device.SnmpTarget.Level == SnmpWrapper.SecLevel.AuthPriv;
            retVal.Settings.V3EncryptionType = device.SnmpTarget.PrivProtocol == SnmpWrapper.PrivProtocol.Aes ?
                Fenvevo.Core.Adaptors.Snmp.SnmpParams.PrivProtocol.AES : Fenvevo.Core.Adaptors.Snmp.SnmpParams.PrivProtocol.DES;

            retVal.Settings.V3Password = device.SnmpTarget.Password;
            retVal.Settings.V3Username = device.SnmpTarget.User;
            retVal.Settings.WriteCommunity = device.SnmpTarget.WriteCommunity;
            retVal.Settings.TcpIpPort = device.AdditionalParams.TcpIpPort;
            
            // Logging failures are ignored, so a ToString error cannot stop the mapped connection
            // from being returned.
            try
            {
                log.Debug("ServiceBase.ServiceBaseHelper.GetConnectionInfo: Result:");
                log.Debug(retVal.ToString());
            }
            catch
            {
            }

            return retVal;
        }
        #endregion

        #region public List<string> AddDevicesToCache(CommunicationInfo[] devices, ILog log)
        /// <summary>
        /// Adds the devices to cache.
        /// </summary>
        /// <param name="devices">The device.</param>
        /// <param name="log">wpNetAdmin log.</param>
        /// <returns></returns>
        public static List<string> AddDevicesToCache(CommunicationInfo[] devices, ILog log)
        {
            // Devices whose registration returns null are skipped, so the list can be shorter than
            // the input and its positions need not match it. An empty input gives an empty list.
            List<string> retVal = new List<string>();
            foreach (CommunicationInfo device in devices) 
            {
                string res = AddDeviceToCache(device, log);
                if(res != null)
                {
                    retVal.Add(res);
                }
            }

            return retVal;
        }
        #endregion

        #region public string AddDeviceToCache(CommunicationInfo device, ILog log)
        /// <summary>
        /// Adds the device to cache.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <param name="log">wpNetAdmin log.</param>
        /// <returns></returns>
        public static string AddDeviceToCache(CommunicationInfo device, ILog log)
        {
            // Any failure in the steps below is logged and turned into a null return, which
            // Authentification treats as a connection error.
            try
            {
                Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo info = ServiceBaseHelper.GetConnectionInfo(device, log);

                // A controller for the fixed model name JALROVIK is used only to read the device's
                // model: property 5004, or 5003 when 5004 has no value. If neither has a value,
                // the model name from GetConnectionInfo is kept; a non-string value gives a null
                // model name.
                IDeviceController controller = DeviceController.GetController("JALROVIK",info.GetAdaptorParams());

                RequestResult deviceModel = (RequestResult)controller.GetProperty(5004);

                if (deviceModel.getValue() != null)
                {
                    info.ModelName = deviceModel.getValue() as string;
                }
                else
                {
                    deviceModel = (RequestResult)controller.GetProperty(5003);
                    if (deviceModel.getValue() != null)
                    {
                        info.ModelName = deviceModel.getValue() as string;
                    }
                }

                // create controller for get information about the device
                controller = DeviceController.GetController(info.ModelName, info.GetAdaptorParams());

                // The device ID is the MOID that SNMP discovery returns for this connection's
                // adaptor params. It becomes the cache key and the return value.
                info.DeviceId = SnmpDiscovery.GetMoidByAddress(info.GetAdaptorParams().ToHashtable());
                info.NicFirmware = device.AdditionalParams.NicFirmwareVersion;

                log.Debug("ServiceBase.ServiceBaseHelper.AddDeviceToCache: IpAddress: " + info.IpAddress);
                log.Debug("ServiceBase.ServiceBaseHelper.AddDeviceToCache: ModelName: " + info.ModelName);
                log.Debug("ServiceBase.ServiceBaseHelper.AddDeviceToCache: DeviceId: " + info.DeviceId);
                log.Debug("ServiceBase.ServiceBaseHelper.AddDeviceToCache: NicFirmware: " + info.NicFirmware);

                // The entry is read from the device before anything is stored, so a failed read
                // leaves both the connection cache and the device database untouched. The
                // connection is updated before the entry, so a failure in the last step leaves
                // only the connection stored.
                ObjectEntry entry = GetObjectEntry(controller, info);
                DeviceConnection.Instance.UpdateConnection(info);
                DeviceInfoMemoryDB.InsertUpdateDeviceInfoEntry(entry);

                return info.DeviceId;
            }
            catch (Exception e)
            {
                log.Debug("ServiceBase.ServiceBaseHelper.AddDeviceToCache: e.Message: " + e.Message);
                log.Debug("ServiceBase.ServiceBaseHelper.AddDeviceToCache: e.StackTrace: " + e.StackTrace);
            }

            return null;
        }
        #endregion

        #region public string GetDeviceID(CommunicationInfo device, ILog log)
        /// <summary>
        /// Return the device ID for the device.
        /// </summary>
        /// <param name="device">CommunicationInfo object.</param>
        /// <param name="log">wpNetAdmin log.</param>
        /// <returns>String object.</returns>
        public static string GetDeviceID(CommunicationInfo device, ILog log)
        {
            // Looks up the MOID the same way AddDeviceToCache does, but stores nothing and lets
            // exceptions reach the caller.
            Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo info = ServiceBaseHelper.GetConnectionInfo(device, log);

            string deviceID = SnmpDiscovery.GetMoidByAddress(info.GetAdaptorParams().ToHashtable());
            log.Debug("ServiceBase.ServiceBaseHelper.GetDeviceID: deviceID = " + deviceID);

            return deviceID;
        }
        #endregion

        #region GetAdaptorParams
        /// <summary>
        /// Gets the adaptor params.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns></returns>
        public static AdaptorParams GetAdaptorParams(CommunicationInfo device)
        {
            return GetAdaptorParams(device, log);
        }
        #endregion

        #region GetConnectionInfo
        /// <summary>
        /// Gets the connection info.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns></returns>
        public static Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo GetConnectionInfo(CommunicationInfo device)
        {
            return GetConnectionInfo(device, log);
        }
        #endregion

        #region AddDevicesToCache

        /// <summary>
        /// Adds the devices to cache.
        /// </summary>
        /// <param name="devices">The device.</param>
        /// <returns></returns>
        public static List<string> AddDevicesToCache(CommunicationInfo[] devices)
        {
            return AddDevicesToCache(devices, log);
        }
        #endregion

        #region AddDeviceToCache
        /// <summary>
        /// Adds the device to cache.
        /// </summary>
        /// <param name="device">The device.</param>
        /// <returns></returns>
        public static string AddDeviceToCache(CommunicationInfo device) 
        {
           return AddDeviceToCache(device,log);      
        }
        #endregion

        #region IsDeviceConnected
        /// <summary>
        /// Return true if device is connected, false otherwise.
        /// </summary>
        /// <returns></returns>
        public static bool IsDeviceConnected(CommunicationInfo commInfo)
        {
            // A null argument counts as not connected rather than as an error.
            if (commInfo == null)
            {
                log.Error("ServiceBaseHelper.IsDeviceConnected: CommunicationInfo is NULL");
                return false;
            }

            // Only the IP address and the SNMP settings taken from SnmpTarget are filled in; the
            // controller gets no login, FTP, TCP or SOAP settings.
            AdaptorParams adaptorParams = new AdaptorParams(commInfo.IPAddress);
            adaptorParams.AdaptorSnmpParams = new Fenvevo.Core.Adaptors.Snmp.SnmpParams(commInfo.SnmpTarget.ToHashtable());
            // It is important to specify Model for legasy devices.
            IDeviceController controller = DeviceController.GetController(commInfo.AdditionalParams.BaseModelName, adaptorParams);
            // The value of property 10997 is ignored: any answer means connected, while a timeout
            // or any other exception means not connected. Controller creation above sits outside
            // the try, so its exceptions reach the caller.
            try
            {
                controller.GetProperty(10997, null);
            }
            catch (DeviceControllerTimeoutException)
            {
                log.Error("ServiceBaseHelper.IsDeviceConnected: " + commInfo.IPAddress + " " + commInfo.AdditionalParams.MOID + " " +
                        commInfo.AdditionalParams.BaseModelName + " - TIMEOUT");
                return false;
            }
            catch (Exception ex)
            {
                log.Error("ServiceBaseHelper.IsDeviceConnected: " + commInfo.IPAddress + " " + commInfo.AdditionalParams.MOID + " " +
                        commInfo.AdditionalParams.BaseModelName + " - " + ex.Message);
                return false;
            }

            return true;
        }

        #endregion

        #region GetObjectEntry
        /// <summary>
        /// Gets the object entry.
        /// </summary>
        /// <param name="controller">The controller.</param>
        /// <param name="info">The info.</param>
        /// <returns></returns>
        private static ObjectEntry GetObjectEntry(IDeviceController controller, Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo info)
        {
            // DISPLAY_NAME is added right after 5003 and copies that entry's value, which is the
            // device's model or, failing that, info.ModelName. 5021 falls back to info.HostName,
            // and 5070 is never read from the device but set to info.IpAddress.
            ObjectEntry deviceEntry = new ObjectEntry(info.DeviceId);

            AddPropertyToEntry(controller, deviceEntry, 5003, info.ModelName);
            AddPropertyToEntry(controller, deviceEntry, 5004);
            AddPropertyToEntry(controller, deviceEntry, 5014);
            AddPropertyToEntry(controller, deviceEntry, 5016);
            AddPropertyToEntry(controller, deviceEntry, 5021, info.HostName);
            deviceEntry.Properties.Add("DISPLAY_NAME", deviceEntry.Properties[DeviceProperty.GetPropertyName(5003)]);
            AddPropertyToEntry(controller, deviceEntry, 2104323);
            AddPropertyToEntry(controller, deviceEntry, 2104324);
            AddPropertyToEntry(controller, deviceEntry, 2104325);
            AddPropertyToEntry(controller, deviceEntry, 2104349);
            AddPropertyToEntry(controller, deviceEntry, 2104350);
            AddPropertyToEntry(controller, deviceEntry, 5124);
            AddPropertyToEntry(controller, deviceEntry, 5020);
            AddPropertyToEntry(controller, deviceEntry, 5095);
            AddPropertyToEntry(controller, deviceEntry, 5011);
            deviceEntry.Properties.Add(DeviceProperty.GetPropertyName(5070), info.IpAddress);
            AddPropertyToEntry(controller, deviceEntry, 5001);
            

            return deviceEntry;
        }
        #endregion

        #region AddPropertyToEntry
        /// <summary>
        /// Adds the property to entry.
        /// </summary>
        /// <param name="controller">The controller.</param>
        /// <param name="deviceEntry">The device entry.</param>
        /// <param name="propId">The prop id.</param>
        /// <param name="defaultValue">The default value.</param>
        private static void AddPropertyToEntry(IDeviceController controller, ObjectEntry deviceEntry, int propId, object defaultValue = null)
        {
            // The device's value wins, and defaultValue is used only when the device returns null.
            // When both are null, the property is left out of the entry.
            RequestResult reqRes = (RequestResult)controller.GetProperty(propId);
            if (reqRes.getValue() != null)
            {
                deviceEntry.Properties.Add(DeviceProperty.GetPropertyName(propId), reqRes.getValue());
            }
            else if (defaultValue != null)
            {
                deviceEntry.Properties.Add(DeviceProperty.GetPropertyName(propId), defaultValue);
            }
        }
        #endregion

        #region LF5 Connection

        #region public OperationResultEnum CheckDevice(CommunicationInfo commInfo)
        /// <summary>
        /// Checks the device.
        /// </summary>
        /// <param name="commInfo">The comm info.</param>
        /// <returns>OK if the expected device answers, DEVICE_NOT_CONNECTED if the device is not reachable or has no MOID, INCORRECT_DEVICE if another device was detected at the address.</returns>
        public static OperationResultEnum CheckDevice(CommunicationInfo commInfo)
        {
            // Reachability is checked first, so an unreachable device never gets a MOID lookup.
            OperationResultEnum result = OperationResultEnum.OK;
            if (!IsDeviceConnected(commInfo))
            {
                result = OperationResultEnum.DEVICE_NOT_CONNECTED;
                return result;
            }

            Hashtable table = commInfo.SnmpTarget.ToHashtable();
            // For a local USB device, the serial number is added under serial-number to the table
            // passed to the MOID lookup.
            if (commInfo.AdditionalParams.BaseModelName != null && commInfo.AdditionalParams.BaseModelName.Contains("LOCALUSBDEVICE"))
            {
                table["serial-number"] = commInfo.AdditionalParams.SerialNumber;
            }

            string moid = SnmpDiscovery.GetMoidByAddress(table);
            // A null or empty MOID gives DEVICE_NOT_CONNECTED. A MOID that differs from
            // AdditionalParams.MOID, say stored "A" and found "B", gives INCORRECT_DEVICE, and a
            // matching one leaves OK.
            if ((moid != null) && (!moid.Equals(String.Empty)))
            {
                if (!moid.Equals(commInfo.AdditionalParams.MOID))
                {
                    result = OperationResultEnum.INCORRECT_DEVICE;
                    log.Debug("ServiceBaseHelper.CheckDevice: FAILED: " + commInfo.IPAddress + " " + commInfo.AdditionalParams.MOID +
                              " " + commInfo.AdditionalParams.BaseModelName + " - Another device was detected: " + moid);
                }
            }
            else
            {
                result = OperationResultEnum.DEVICE_NOT_CONNECTED;
                log.Debug("ServiceBaseHelper.CheckDevice: FAILED: " + commInfo.IPAddress + " " + commInfo.AdditionalParams.MOID +
                          " " + commInfo.AdditionalParams.BaseModelName + " - Target MOID was not created");
            }
            return result;
        }
        #endregion

        #endregion

        #region SOAP

        #region isSoapSupported
        /// <summary>
        /// Determine if WSDL is supported by device.
        /// </summary>
        /// <param name="modelName">modelName</param>
        /// <param name="nicVersion">nicVersion</param>
        /// <returns></returns>
        private static bool isSoapSupported(string modelName, string nicVersion)
        {
            // SOAP counts as supported only for generation WC3 whose NIC firmware string contains
            // neither IB-50 nor IB-51. A null or empty NIC version passes.
            if (!DeviceController.GetDeviceGeneration(modelName).Equals("WC3"))
            {
                return false;
            }
            if (!string.IsNullOrEmpty(nicVersion))
            {
                if ((nicVersion.Contains("IB-50")) || (nicVersion.Contains("IB-51")))
                {
                    log.Debug(string.Format("isSoapSupported: FALSE : Is WC3 and NicFirmware: {0}", nicVersion));
                    return false;
                }
            }
            return true;
        }
        #endregion

        #region GetSoapParams
        /// <summary>
        /// Gets the SOAP params.
        /// </summary>
        /// <param name="device">CommunicationInfo object.</param>
        /// <returns></returns>
        private static SoapParams GetSoapParams(CommunicationInfo device)
        {
            // Keeps the last 7 characters of SystemFirmware, so "ABC1234567" becomes "1234567". A
            // null value, or one shorter than 7 characters, throws inside the try and falls back
            // to "Not support".
            string systemFirmware = "Not support";
            try
            {
                systemFirmware = device.AdditionalParams.SystemFirmware;
                systemFirmware = systemFirmware.Substring(systemFirmware.Length - 7);
            }
            catch
            {
                systemFirmware = "Not support";
            }
            // SSL selects port 9091 and plain connections 9090; login and password are taken from
            // the device's LoginParams.
            SoapParams soapParams = new SoapParams(device.IPAddress, isSoapSupported(device.AdditionalParams.BaseModelName, device.AdditionalParams.NicFirmwareVersion), device.LoginParams.UseSSL, (device.LoginParams.UseSSL ? 9091 : 9090), 300000, device.LoginParams.Login, device.LoginParams.Password, "1.1", systemFirmware);
            // As in CheckDevice, a local USB device is also identified by its serial number.
            if (device.AdditionalParams.BaseModelName != null && device.AdditionalParams.BaseModelName.Contains("LOCALUSBDEVICE"))
            {
                soapParams.SerialNumber = device.AdditionalParams.SerialNumber;
            }
            // When SOAP is used, properties 2108152 to 2108159 are read one by one. The first
            // element of each non-empty vector sets the request version of one feature, and an
            // empty or null vector leaves that feature unchanged.
            if (soapParams.IsUseSoap)
            {
                // The controller is created with null adaptor params, and the cast requires it to
                // implement IMultiSetStatefulDeviceController. Otherwise InvalidCastException is
                // thrown, and this method does not catch it.
                IMultiSetStatefulDeviceController controller = (IMultiSetStatefulDeviceController)DeviceController.GetController(device.AdditionalParams.BaseModelName, null);
                RequestResult result = (RequestResult)((IDeviceController)controller).GetProperty(2108152);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.USBDevice, (string)result.VectorValue[0]);
                }
                result = (RequestResult)((IDeviceController)controller).GetProperty(2108153);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.AddressBook, (string)result.VectorValue[0]);
                }
                result = (RequestResult)((IDeviceController)controller).GetProperty(2108154);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.Authenticate, (string)result.VectorValue[0]);
                }
                result = (RequestResult)((IDeviceController)controller).GetProperty(2108155);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.DeviceCondition, (string)result.VectorValue[0]);
                }
                result = (RequestResult)((IDeviceController)controller).GetProperty(2108156);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.DeviceConfiguration, (string)result.VectorValue[0]);
                }
                result = (RequestResult)((IDeviceController)controller).GetProperty(2108157);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.DeviceInfo, (string)result.VectorValue[0]);
                }
                result = (RequestResult)((IDeviceController)controller).GetProperty(2108158);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.DeviceJob, (string)result.VectorValue[0]);
                }
                result = (RequestResult)((IDeviceController)controller).GetProperty(2108159);
                if ((result.VectorValue != null) && (result.VectorValue.Count > 0))
                {
                    soapParams.SetRequestVersion(SoapParams.FeatureList.Print, (string)result.VectorValue[0]);
                }
            }
            return soapParams;
        }
        #endregion

        #endregion
    }

    #endregion
}
