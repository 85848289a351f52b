/*
 * Sends a byte payload to one device as an IPP Print-Job request, on a worker thread whose waiter
 * holds the AutoResetEvent passed in as state. The constructor rejects entries without an IP
 * address. RunSendData checks device authentication, then builds the message with charset,
 * language, printer URI, job name and document name, and sends it. Each outcome is recorded in the
 * shared SessionResult, success as an empty reason and failure as a text plus an Error status, and
 * the event is signalled in every case.
 */
namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Fenvevo.Device.Controllers.DeviceController;
    using Fenvevo.Device.Services.DeviceConnection;
    using log4net;

    /// <summary>
    /// Clas IppsSendDataClient.
    /// </summary>
    public class IppsSendDataClient : ISendDataClient
    {
        /// <summary>
        ///  Create the static logger.
        /// </summary>
        private static ILog log = LogManager.GetLogger("agent.log");

        /// <summary>
        /// comunicationParams.
        /// </summary>
        private CommunicationInfo comunicationParams = null;

        /// <summary>
        /// url.
        /// </summary>
        private string url;

        /// <summary>
        /// dataToSend.
        /// </summary>
        private byte[] dataToSend;

        /// <summary>
        /// sendResult.
        /// </summary>
        private SessionResult sendResult;

        /// <summary>
        /// Gets or sets ComunicationParams.
        /// </summary>
        /// <value>ComunicationParams.</value>
        public CommunicationInfo ComunicationParams 
        { 
            get { return this.comunicationParams; } 
            set { this.comunicationParams = value; } 
        }

        /// <summary>
        /// Gets or sets URL.
        /// </summary>
        /// <value>URL.</value>
        public string Url
        { 
            get { return this.url; } 
            set { this.url = value; } 
        }            

        /// <summary>
        /// Gets or sets DataToSend.
        /// </summary>
        /// <value>DataToSend.</value>
        public byte[] DataToSend 
        { 
            get { return this.dataToSend; } 
            set { this.dataToSend = value; } 
        }

        /// <summary>
        /// Initializes a new instance of the IppsSendDataClient class.
        /// </summary>
        /// <param name="comunicationParams">comunicationParams.</param>
        /// <param name="url">url.</param>
        /// <param name="dataToSend">dataToSend.</param>
        /// <param name="sendResult">sendResult.</param>
        public IppsSendDataClient(CommunicationInfo comunicationParams, string url, byte[] dataToSend, SessionResult sendResult)
        {
            // Only the address is checked; url, data and sendResult are stored as given.
            if ((null == comunicationParams) || string.IsNullOrEmpty(comunicationParams.IPAddress))
            {
                throw new ArgumentNullException("IppsSendDataClient constructor: The IpAddress can not be null");
            }

            this.comunicationParams = comunicationParams;
            this.url = url;
            this.dataToSend = dataToSend;
            this.sendResult = sendResult;
        }

        /// <summary>
        /// RunSendData.
        /// </summary>
        /// <param name="state">state.</param>
        public void RunSendData(object state)
        {
            // state must be an AutoResetEvent; the cast runs before the try, so a wrong type
            // throws with no result recorded and no event set.
            AutoResetEvent autoEvent = (AutoResetEvent)state;
            string address = ComunicationParams.IPAddress;

            try
            {
                Authentification auth = new Authentification(this.ComunicationParams);
                // A device that fails authentication gets an error result and is sent no data; the
                // finally block still sets the event.
                if (!auth.CheckDeviceAuthentication())
                {
                    this.sendResult.AddDeviceResult(address, "Authentication error");
                    this.sendResult.SessionStatus = StatusEnum.Error;
                    return;
                }

                // The payload becomes the body of a Print-Job request, and the tags added below
                // are the operation attributes it carries.
                IppMessage ipp = new IppMessage(IppOperation.PrintJob, this.dataToSend);
                ipp.addTag(new IppTagMsg(IppTag.CharacterSet, "attributes-charset", "utf-8"));
                ipp.addTag(new IppTagMsg(IppTag.NaturalLanguage, "attributes-natural-language", "en-us"));
                IPAddress ipAddress;
                if (IPAddress.TryParse(address, out ipAddress) && ipAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    ipp.addTag(new IppTagMsg(IppTag.uri, "printer-uri", "ipp://[" + address.Replace("%" + ipAddress.ScopeId, string.Empty) + "]" + this.url));
                }
                else
                {
                    ipp.addTag(new IppTagMsg(IppTag.uri, "printer-uri", "ipp://" + address + this.url));
                }

                ipp.addTag(new IppTagMsg(IppTag.NameWithoutLanguage, "job-name", "IPP Send Data"));
                ipp.addTag(new IppTagMsg(IppTag.NameWithoutLanguage, "document-name", "Send Data"));

                // Sends to the raw address with url as the path; a WebException from here is
                // reported as a failed IPPS send.
                ipp.SendData(address, this.url);
             
                // An empty reason marks success for this address.
                sendResult.AddDeviceResult(address, string.Empty);
            }
            catch (WebException webException)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("IppsSendDataClient: RunSendData: Exception caught: " + webException.Message);
                    log.Error("IppsSendDataClient: RunSendData: se.Status: " + webException.Status.ToString());
                    log.Error("IppsSendDataClient: RunSendData: " + webException.StackTrace);
                }

                this.sendResult.AddDeviceResult(address, "Failed to broadcast data with IPPS");
                this.sendResult.SessionStatus = StatusEnum.Error;
            }
            catch (Exception ex)
            {
                if (log.IsErrorEnabled)
                {
                    log.Error("IppsSendDataClient: RunSendData:Exception caught: " + ex.Message);
                    log.Error("IppsSendDataClient: RunSendData:Exception caught: " + ex.StackTrace);
               }
    
                string reason = "Unexpected response";
                // Connection failures and controller timeouts get a could-not-connect reason; any
                // other exception is reported as an unexpected response.
                if (ex is ConnectException
                     || ex is DeviceControllerTimeoutException)
                {
                    reason = "Could not connect to device";
                }

                this.sendResult.AddDeviceResult(address, reason);
                this.sendResult.SessionStatus = StatusEnum.Error;
            }
            finally
            {
                // Signals the waiting thread on every path, including the early return after
                // failed authentication.
                autoEvent.Set();
            }           
        }
    }
}
