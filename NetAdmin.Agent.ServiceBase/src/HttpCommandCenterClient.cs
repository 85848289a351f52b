/*
 * Sends the prepared request through HttpRequestResponse instead of the raw-socket path of the
 * base class, reusing the base's resolved address, the port with its SSL flag removed, and the
 * data with its Host header rewritten.
 */
namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using log4net;

    /// <summary>
    /// Summary description for HttpCommandCenterClient.
    /// </summary>
    public class HttpCommandCenterClient : SynchronusCommandCenterClient
    {
        internal static ILog log = LogManager.GetLogger("agent.log");

        public HttpCommandCenterClient(string ipAddress, int port, byte[] data) : base(ipAddress, port, data) { }

        public override byte[] StartSendReceive()
        {
            byte[] ret = null;

            try
            {
                Uri reqUri = null;
                IPAddress ip;
                if ((IPAddress.TryParse(ipAddress, out ip)) && ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                        reqUri = new Uri("http://[" + ipAddress.Replace(("%" + ip.ScopeId), "") + "]");
                }
                else
                {
                    reqUri = new Uri("http://" + ipAddress);
                }
                

                
                HttpRequestResponse httpReq = new HttpRequestResponse(dataToSend, reqUri.ToString());
                // The port goes separately through PROXY_PORT, because the URI built above carries
                // no port.
                httpReq.PROXY_PORT = portNumber;
                ret = httpReq.SendRequest();
            }
            catch (WebException wnex)
            {
                Console.WriteLine(wnex.ToString());
                log.ErrorFormat("NetAdmin.Agent HttpCommandCenterClient.StartSendReceive:", wnex);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                log.ErrorFormat("NetAdmin.Agent HttpCommandCenterClient.StartSendReceive:", ex);
            }

            // Null signals failure; both catch blocks only print and log.
            return ret;
        }
    }
}
