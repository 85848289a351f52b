namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.Net.Sockets;
    using System.Threading;
    using Fenvevo.Core.Adaptors;
    using Fenvevo.Core.Adaptors.Interfaces;
    using Fenvevo.Core.Adaptors.Tcp;
    using Fenvevo.Device.Controllers.DeviceController;
    using Fenvevo.Device.Services.DeviceConnection;
    using log4net;
    using ICSharpCode.Core;

    /// <summary>
    ///  Sends data to a device over TCP.
    /// </summary>
    public class TCPSendDataClient : ISendDataClient
    {
        /// <summary>
        ///  Create the static logger.
        /// </summary>
        private static ILog log = LogManager.GetLogger("agent.log");

        /// <summary>
        ///  How many writes a device is given before it counts as failed.
        /// </summary>
        private const int MaxWriteAttempts = 5;

        private CommunicationInfo comunicationParams = null;
        private int port;
        private byte[] dataToSend;
        private SessionResult sendResult;

        public CommunicationInfo ComunicationParams
        {
            get { return this.comunicationParams; }
            set { this.comunicationParams = value; }
        }

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        public byte[] DataToSend
        {
            get { return dataToSend; }
            set { dataToSend = value; }
        }

        /// <summary>
        ///	Initializes a new instance of the TCPSendDataClient class.	
        /// </summary>
        public TCPSendDataClient(CommunicationInfo comunicationParams, int port, byte[] dataToSend, SessionResult sendResult)
        {
            // The same address precondition as the IPP client applies, so RunSendData can use the
            // address directly.
            if ((null == comunicationParams) || string.IsNullOrEmpty(comunicationParams.IPAddress))
            {
                throw new ArgumentNullException("TcpSendDataClient constructor: The IpAddress can not be null");
            }

            this.comunicationParams = comunicationParams;
            this.port = port;
            this.dataToSend = dataToSend;
            this.sendResult = sendResult;
        }

        /// <summary>
        ///	RunSendData.		
        /// </summary>
        /// <param name="state">state.</param>
        public void RunSendData(object state)
        {
            // The event is set in finally on every path so the thread waiting on it is always
            // released.
            AutoResetEvent autoEvent = (AutoResetEvent)state;
            string address = ComunicationParams.IPAddress;

            try
            {
                Authentification auth = new Authentification(this.ComunicationParams);
                if (!auth.CheckDeviceAuthentication())
                {
                    this.sendResult.AddDeviceResult(address, "Authentication error");
                    this.sendResult.SessionStatus = StatusEnum.Error;
                    return;
                }

                log.Debug("TcpSendDataClient: RunSendData: Started: " + address);
                // A port of 0 means "use the device's configured TCP/IP port" from
                // AdditionalParams; any other value overrides it.
                TcpParams tcpParams = new TcpParams(address, this.port == 0 ? this.ComunicationParams.AdditionalParams.TcpIpPort : this.port);
                ITcpAdaptor tcp = AdaptorFactory.Instance.GetTcpAdaptor();
                int errorCode = -1;
                int attempts = 0;

                // This loops until Write reports status 0, at most MaxWriteAttempts writes; a device
                // still refusing them then fails like a broken connection. Status 1 means the
                // adaptor reconnects after a 2-second pause; any other non-zero status just waits
                // 2 seconds and writes again. The first write is made before any Connect, so it
                // depends on status 1 to trigger the first connection.
                while ((errorCode = tcp.Write(this.dataToSend).ErrorStatus) != 0)
                {
                    if (++attempts == MaxWriteAttempts)
                    {
                        throw new SocketException((int)SocketError.NotConnected);
                    }
                    if (errorCode == 1)
                    {
                        Thread.Sleep(2000);
                        tcp.Connect(tcpParams);
                    }
                    else
                    {
                        Thread.Sleep(2000);
                    }
                }

                // The device is only recorded as succeeded after a write returns 0 and the
                // connection is closed.
                tcp.Disconnect();
                this.sendResult.AddDeviceResult(address, string.Empty);
                log.Debug("TcpSendDataClient: RunSendData: Finished: " + address);
            }
            catch (SocketException se)
            {
                log.Debug("TcpSendDataClient: RunSendData: Exception caught " + se.Message);
                log.Debug("TcpSendDataClient: RunSendData: SocketErrorCode: " + se.SocketErrorCode.ToString());
                log.Debug("TcpSendDataClient: RunSendData: " + se.StackTrace);
                this.sendResult.AddDeviceResult(address, "Failed to broadcast data");
                this.sendResult.SessionStatus = StatusEnum.Error;
            }
            catch (Exception ex)
            {
                log.Debug("TcpSendDataClient: RunSendData:Exception caught ", ex);
                string reason = "Unexpected response";
                // Connection and timeout exceptions map to "Could not connect"; everything else is
                // "Unexpected response".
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
                autoEvent.Set();
            }
        }
    }
}
