/*
 * Checks whether the stored login for one device is accepted. It first registers the device in the
 * shared connection cache through ServiceBaseHelper.AddDeviceToCache. It then reads back the
 * primary connection for the returned device ID and logs in through a login controller chosen for
 * that model. The constructor rejects missing communication, SNMP, login or additional parameters,
 * so CheckDeviceAuthentication reads them without further null checks. Connection and timeout
 * failures reach the caller as exceptions, while any other failure comes back as a plain false.
 */
using System;
using Fenvevo.Device.Controllers.LoginController;
using log4net;
using Fenvevo.Device.Data.DeviceInfoData;
using Fenvevo.Device.Services.DeviceConnection;

namespace NetAdmin.Agent.ServiceBase
{
    public class Authentification
    {
        private static ILog log = LogManager.GetLogger("agent.log");
        /// <summary>
        /// Set only by the constructor after all four checks pass, and never reassigned.
        /// </summary>
        private CommunicationInfo comunicationParams;

        public Authentification(CommunicationInfo comunicationParams)
        {
            if (comunicationParams == null)
            {
                throw new ArgumentNullException("TcpSendDataService.Authentification.c_ctor:Communication params can not be null");
            }
            if (comunicationParams.SnmpTarget == null)
            {
                throw new ArgumentNullException("TcpSendDataService.Authentification.c_ctor:Snmp target can not be null");
            }
            if (comunicationParams.LoginParams == null)
            {
                throw new ArgumentNullException("TcpSendDataService.Authentification.c_ctor:Login params can not be null");
            }
            if (comunicationParams.AdditionalParams == null)
            {
                throw new ArgumentNullException("TcpSendDataService.Authentification.c_ctor:Additional params can not be null");
            }
            this.comunicationParams = comunicationParams;
        }

        #region CheckDeviceAuthentication
        /// <summary>
        /// Check if we use valid login and password for the device.		
        /// </summary>
        /// <returns>			
        /// True if login and password is valid, false if login and password is invalid.
        /// </returns>
        public bool CheckDeviceAuthentication()
        {
            try
            {
                log.Debug("TcpSendDataService.Authentification: CheckDeviceAuthentication: Calling ValidateLogin()...");
                // A null ID means the helper caught and logged a failure while reading or caching
                // the device. It is turned into a ConnectException, which the catch below rethrows
                // instead of mapping it to false.
                string deviceID = ServiceBaseHelper.AddDeviceToCache(comunicationParams);
                if (deviceID == null)
                {
                    log.Debug("TcpSendDataService.Authentification: CheckDeviceAuthentication: Device id is null");
                    throw new ConnectException("Connection error", null);
                }

                // Reads the connection that AddDeviceToCache just stored under this ID, so the
                // model name and adaptor params come from that cached entry.
                Fenvevo.Device.Services.DeviceConnection.ValueObjects.ConnectionInfo info = DeviceConnection.Instance.GetPrimaryConnection(deviceID);
                ILoginController controller = LoginController.GetLoginController(
                    info.GetAdaptorParams(), info.ModelName, info.DeviceId);

                string generation = Fenvevo.Device.Controllers.DeviceController.DeviceController.GetDeviceGeneration(info.ModelName);

                // Devices of generation GDI3 are logged in at admin level; every other generation,
                // including an unrecognised one, uses user level.
                LoginController.LoginLevel role = LoginController.LoginLevel.user;

                if ("GDI3".Equals(generation))
                {
                    role = LoginController.LoginLevel.admin;
                }
                else
                {
                    role = LoginController.LoginLevel.user;
                }

                bool res = controller.Login(role);

                log.Debug("TcpSendDataService.Authentification: CheckDeviceAuthentication: result recieved.");
                log.Debug("TcpSendDataService.Authentification: CheckDeviceAuthentication: returning '" + res.ToString() + "'");
                return res;
            }
            catch (Exception e)
            {
                log.Debug("TcpSendDataService.Authentification: CheckDeviceAuthentication: Exception cought: ", e);
                log.Debug("TcpSendDataService.Authentification: CheckDeviceAuthentication: returning 'false'");
                // Connection and timeout errors are passed on, so the caller can tell an
                // unreachable device from a rejected login. Any other exception, including one
                // thrown by the login call itself, yields false.
                if (e is ConnectException || e is Fenvevo.Device.Controllers.DeviceController.DeviceControllerTimeoutException)
                {
                    throw;
                }
                return false;
            }
        }
        #endregion
    }
}
