/*
 * Forwards raw byte requests to a command-center endpoint and changes the command-center password
 * on a batch of devices; a body writer for custom SOAP messages sits alongside. GetResponce sends
 * the bytes once through a synchronous client and returns the reply, or null on a caught socket or
 * argument error. ChangePassword walks the device list and returns one result per device, in input
 * order.
 */
using System;

using Fenvevo.Device.Controllers.LoginController;
using log4net;

using System.ServiceModel;

namespace NetAdmin.Agent.ServiceBase
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class CommandCenterForwardingService : ICommandCenterForwardingService
    {
        internal static log4net.ILog log = log4net.LogManager.GetLogger("agent.log");

        /// <summary>
        /// Serialises calls on this instance, then does one send and receive with the given
        /// address, port and payload. Only ArgumentNullException and SocketException are caught;
        /// both are written to the console and the log and leave the result null. Any other
        /// exception reaches the caller.
        /// </summary>
        public byte[] GetResponce(string ipAddress, int port, byte[] data)
        {
            byte[] result = null;
            lock (this)
            {
                try
                {
                    ICommandCenterClient clientObj = new SynchronusCommandCenterClient(ipAddress, port, data);
                    result = clientObj.StartSendReceive();
                }
                catch (ArgumentNullException e)
                {
                    Console.WriteLine("ArgumentNullException: {0}", e);
                    log.ErrorFormat("ArgumentNullException: {0}", e);
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    Console.WriteLine("SocketException: {0}", e);
                    log.ErrorFormat("SocketException: {0}", e);
                }
            }
            return result;
        }

        
        public ChangePasswordResult[] ChangePassword(CommunicationInfo[] commInfoList, string newPassword)
        {
            // The result array is the same length as the input, and every path below fills exactly
            // one slot, so results[k] always belongs to commInfoList[k]. A null list throws here,
            // before any device is touched.
            var results = new ChangePasswordResult[commInfoList.Length];
            int i = 0;
            foreach (var item in commInfoList)
            {
                try
                {
                    log.Debug("CommandCenterForwardingService.ChangePassword: Processing " + item.IPAddress);
                    string deviceId = ServiceBaseHelper.AddDeviceToCache(item);
                    // A null id means the device could not be added to the cache, so it is
                    // reported as not connected and the rest of the list still runs.
                    if (deviceId == null)
                    {
                        log.Debug("CommandCenterForwardingService.ChangePassword: can't get device id, continuing");
                        results[i++] = new ChangePasswordResult(false, "Could not connect to device");
                        continue;
                    }
                    log.Debug("CommandCenterForwardingService.ChangePassword: Getting LoginController");
                    ILoginController loginController = LoginController.GetLoginController(
                        ServiceBaseHelper.GetAdaptorParams(item), item.AdditionalParams.BaseModelName, deviceId);
                    log.Debug("CommandCenterForwardingService.ChangePassword: Calling loginController.ChangeCommandCenterPassword(newPassword);");
                    loginController.ChangeCommandCenterPassword(newPassword, item.AdditionalParams.NicFirmwareVersion);
                    log.Debug("CommandCenterForwardingService.ChangePassword: Password changed successfully for " + item.IPAddress);
                    // The parameterless result is the one used for success.
                    results[i++] = new ChangePasswordResult();
                }
                catch (System.Exception exp)
                {
                    log.Debug("CommandCenterForwardingService.ChangePassword: Exception caught: ", exp);
                    results[i++] = new ChangePasswordResult(false, exp.Message);
                }
            }
            return results;
        }
    }

    /// <summary>
    /// Writes a message body of the form &lt;op xmlns=ns&gt; with one child element per name, whose
    /// text is the matching value's ToString(). Passing true to the base marks the body as
    /// buffered.
    /// </summary>
    internal class CustomBodyWriter : System.ServiceModel.Channels.BodyWriter
    {
        private string op;
        private string[] varnames;
        private object[] varvals;
        private string ns;

        public CustomBodyWriter(string op, string[] varnames, object[] varvals, string ns)
            : base(true)
        {
            this.op = op;
            this.varnames = varnames;
            this.varvals = varvals;
            this.ns = ns;
        }

        protected override void OnWriteBodyContents(System.Xml.XmlDictionaryWriter writer)
        {
            writer.WriteStartElement(op, ns);
            // varvals must be at least as long as varnames and hold no nulls, or ToString() or the
            // index throws partway through the element.
            for (int i = 0; i < varnames.Length; i++)
            {
                writer.WriteElementString(varnames[i], varvals[i].ToString());
            }
            writer.WriteEndElement();
        }
    }
}
