/*
 * Sends one request to a device and collects the raw reply bytes, optionally over TLS. The
 * constructor resolves the target to a single IP string, decodes a TLS flag packed into the port
 * value, and rewrites the request's Host header. StartSendReceive runs the exchange on a worker
 * thread and waits for it. The worker connects, then sends, then reads into receiveStream until a
 * read returns no bytes or times out. Errors are logged and swallowed, so the caller gets whatever
 * bytes arrived, which may be none.
 */
namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using log4net;

    /// <summary>
    /// Summary description for SynchronusCommandCenterClient.
    /// </summary>
    public class SynchronusCommandCenterClient : ICommandCenterClient
    {
        internal static ILog log = LogManager.GetLogger("agent.log");
        protected int portNumber = 0;
        protected string ipAddress;
        protected byte[] dataToSend;

        /// <summary>
        /// Reused by every read; a reply longer than 1024 bytes arrives over several reads.
        /// </summary>
        private byte[] receiveBuffer = new byte[1024];
        /// <summary>
        /// Collects every byte read and is never cleared, so a second StartSendReceive appends to
        /// the first reply.
        /// </summary>
        private MemoryStream receiveStream;
        private bool isSsl = false;

        public SynchronusCommandCenterClient(string ipAddress, int port, byte[] data)
        {
            // Only the data is checked; a null address instead shows up later, when
            // IPAddress.Parse fails in the worker.
            if (data == null)
                throw new ArgumentNullException("SynchronusCommandCenterClient: The IPAddress or data to send can not be null");

            this.ipAddress = ensureIpAddress(ipAddress);
            // Bit 0x10000000 marks TLS. For example, port 268435899 (0x10000000 + 443) gives isSsl
            // true and portNumber 443.
            isSsl = ((port & 0x10000000) == 0x10000000);
            portNumber = (isSsl) ? (port - 0x10000000) : port;
            // Uses the constructor parameter, so the Host header gets the address as passed in,
            // not the resolved form.
            dataToSend = HtmlParser.ReplaceHost(data, ipAddress);
            log.Debug("SynchronusCommandCenterClient: " + ipAddress + " | " + port + " | " + data.Length + " | " + isSsl + " | " + portNumber);

            receiveStream = new MemoryStream();
        }

        /// <summary>
        /// An IP literal passes straight through and is normalised by ToString. A host name is
        /// resolved, all of its addresses are logged, and the first one is kept; null is returned
        /// when none is found.
        /// </summary>
        private string ensureIpAddress(string address)
        {
            IPAddress ip = null;
            if (!IPAddress.TryParse(address, out ip))
            {
                IPHostEntry ipEntry = System.Net.Dns.GetHostEntry(address);
                if (ipEntry != null && ipEntry.AddressList != null && ipEntry.AddressList.Length > 0)
                {
                    foreach (IPAddress ipTemp in ipEntry.AddressList)
                    {
                        log.Debug("SynchronusCommandCenterClient: ensureIpAddress: " + address + " => " + ipTemp.ToString());
                    }

                    ip = ipEntry.AddressList[0];
                }
                else
                {
                    log.Debug("SynchronusCommandCenterClient: ensureIpAddress: IP address cannot be resolved from host name: " + address);
                }
            }

            return (ip == null) ? null : ip.ToString();
        }

        /// <summary>
        /// Join blocks until the worker ends, so the call is synchronous; the worker catches its
        /// own exceptions, so Join always returns.
        /// </summary>
        public virtual byte[] StartSendReceive()
        {
            Thread thread = new Thread(new ParameterizedThreadStart(TaskSendReceive));
            thread.Start(thread);

            // wait for completion
            thread.Join();

            // return the response
            return receiveStream.ToArray();
        }

        private void TaskSendReceive(object state)
        {
            Socket client = null;
            try
            {
                // The socket below is created with the same address family as this endpoint, so
                // IPv4 and IPv6 targets are both handled.
                IPEndPoint ipEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), portNumber);
                if (ipEndPoint != null)
                {
                    if (ipEndPoint.AddressFamily == AddressFamily.InterNetworkV6)
                    {
                        client = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
                    }
                    else
                    {
                        client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    }

                    if (client != null)
                    {
                        if(IsConnected(client, ipEndPoint))
                        {
                            // A non-zero result is rethrown as a SocketException so that it
                            // reaches the shared logging below; bytes already received stay in
                            // receiveStream.
                            int result = (isSsl) ? SSLSendReceive(client, ipEndPoint) : SendReceive(client, ipEndPoint);
                            if (result != 0)
                            {
                                throw new SocketException(result);
                            }
                        }
                    }
                    else
                    {
                        string msg = "Cannot determine AddressFamily for IP.";
                        Console.WriteLine(msg);
                        log.DebugFormat("SynchronusCommandCenterClient: StartSendReceive: {0}", msg);
                    }
                }
                else
                {
                    string msg = "Cannot create EntryPoint for IP.";
                    Console.WriteLine(msg);
                    log.DebugFormat("SynchronusCommandCenterClient: StartSendReceive: {0}", msg);
                }
            }
            catch (SocketException se)
            {
                Console.WriteLine(se.ToString());
                log.DebugFormat("SynchronusCommandCenterClient: StartSendReceive: The error was happen-{0}", se);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                log.DebugFormat("SynchronusCommandCenterClient: StartSendReceive: The error was happen-{0}", ex);
            }
            finally
            {
                // Shutdown is attempted only while still connected; Close runs in every case.
                if (client != null)
                {
					if(client.Connected)
						client.Shutdown(SocketShutdown.Both);
					client.Close();
                }
            }
            return;
        }

        /// <summary>
        /// Connect blocks and throws on failure. The zero-byte non-blocking send afterwards
        /// refreshes Connected, since the socket's Connected state reflects the most recent
        /// operation.
        /// </summary>
        private bool IsConnected(Socket client, IPEndPoint endPoint)
        {
            client.Connect(endPoint);
            bool blockingState = client.Blocking;
            try
            {
                byte[] tmp = new byte[1];

                client.Blocking = false;
                client.Send(tmp, 0, SocketFlags.None);
            }
            catch (SocketException e)
            {
                // 10035 == WSAEWOULDBLOCK
                if (e.NativeErrorCode.Equals(10035))
                    log.DebugFormat("SynchronusCommandCenterClient: IsConnected: Still Connected, but the Send would block");
                else
                {
                    log.DebugFormat("SynchronusCommandCenterClient: IsConnected: Disconnected: error code {0}!", e.NativeErrorCode);
                }
            }
            finally
            {
                client.Blocking = blockingState;
            }
            log.DebugFormat("SynchronusCommandCenterClient: Connected: {0}", client.Connected);
            return client.Connected;
        }

        /// <summary>
        /// SendReceive data
        /// </summary>
        /// <returns>Received httpData</returns>
        public int SendReceive(Socket client, IPEndPoint endPoint)
        {
            try
            {
                int sendBytes = client.Send(dataToSend, 0, dataToSend.Length, SocketFlags.None);
                log.DebugFormat("Sent {0} bytes.", sendBytes);
                log.DebugFormat("SynchronusCommandCenterClient: SendReceive: Sent {0} bytes.", sendBytes);
                
				// The reply is awaited at most as long as the receive below would wait for it.
				DateTime replyDeadline = DateTime.Now.AddMilliseconds(30000);
				// Waits up to 30 s for readable data, polling for 200 microseconds and then
				// sleeping 100 ms per round, so the receive below starts only once a reply is
				// pending or the deadline has passed.
				while(!client.Poll(200, SelectMode.SelectRead) && DateTime.Now < replyDeadline)
				{
					Thread.Sleep(100);
				}
				
                // The first read may wait the full 30 s; a timeout throws a SocketException, which
                // becomes the error code returned below.
                client.ReceiveTimeout = 30000;
                int bytesRead = client.Receive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None);
                receiveStream.Write(receiveBuffer, 0, bytesRead);
                HtmlParser headerParser = new HtmlParser(Encoding.ASCII.GetString(receiveBuffer, 0, bytesRead));
                int contentLength = headerParser.ContentLength;
                int headerLen = headerParser.GetHeaderLength();

                do
                {
                    // Later reads wait only 500 ms. The loop ends when the peer closes (0 bytes);
                    // a timeout instead throws, which makes the method return a non-zero code even
                    // though the bytes already read are kept.
                    client.ReceiveTimeout = 500;
                    bytesRead = client.Receive(receiveBuffer, 0, receiveBuffer.Length, SocketFlags.None);
                    receiveStream.Write(receiveBuffer, 0, bytesRead);
                }
                while (bytesRead > 0);
            }
            catch (SocketException se)
            {
                log.DebugFormat("SynchronusCommandCenterClient: SendReceive error: {0} : Code: {1}", se.Message, se.ErrorCode);
                return se.ErrorCode;
            }
            return 0;
        }

        /// <summary>
        /// SendReceive data by SSL
        /// </summary>
        /// <param name="endPoint">IPEnd over which to send the data</param>
        /// <returns>Received httpData</returns>
        public int SSLSendReceive(Socket client, IPEndPoint endPoint)
        {
            int retval = 0;
            StringBuilder sb = new StringBuilder();
            // The NetworkStream owns the socket, so disposing the SslStream closes the socket as
            // well.
            using (SslStream sslStream = new SslStream(new NetworkStream(client, true), false, new RemoteCertificateValidationCallback(ValidateServerCertificate), null))
            {
                sb.AppendFormat("NetworkStream {0} seeking.\n", sslStream.CanSeek ? "supports" : "does not support");

                try
                {
                    // The address string is the target host name checked against the certificate;
                    // SslProtocols.None leaves the protocol choice to the system.
                    sslStream.AuthenticateAsClient(ipAddress, null, SslProtocols.None, false);
                }
                catch (AuthenticationException e)
                {
					log.DebugFormat("Exception: {0}", e.Message);
					if( e.InnerException != null )
						log.DebugFormat("Inner exception: {0}", e.InnerException.Message );
					log.DebugFormat("SynchronusCommandCenterClient: SSLSendReceive: Authentication failed by next reason-{0}", e.Message);
                    sslStream.Close();
                    // -1 marks a failed handshake; TaskSendReceive turns it into a
                    // SocketException.
                    return -1;
                }

                if (sslStream.CanWrite)
                {
                    retval = SendData(sslStream, sb);
                }

                // The reply is read only if the send reported 0.
                if (retval == 0 && sslStream.CanRead)
                {
                    retval = ReceiveData(sslStream, sb);
                }

                log.DebugFormat("SynchronusCommandCenterClient: SSLSendReceive: Shutting down the connection.");
            }

            return retval;
        }

        private bool ValidateServerCertificate(
          object sender,
          X509Certificate certificate,
          X509Chain chain,
          SslPolicyErrors sslPolicyErrors)
        {
            // only a certificate that the machine trusts and that names the device is accepted
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Returns 0 on success, the socket error code if the IOException wraps a SocketException,
        /// and -1 for any other failure.
        /// </summary>
        private int SendData(SslStream sslStream, StringBuilder sb)
        {
            int retVal = 0;
            try
            {
                sb.AppendFormat("SendData using SslStream.");

                DateTime start = DateTime.Now;
                sslStream.Write(dataToSend, 0, dataToSend.Length);
                sslStream.Flush();
                double timeStream = (DateTime.Now - start).TotalSeconds;
                sb.AppendFormat("{0} bytes sent in {1} seconds.\n", dataToSend.Length, timeStream.ToString("F1"));
            }
            catch (IOException ioEx)
            {
                if (ioEx.InnerException is SocketException)
                {
                    SocketException sEx = (SocketException)ioEx.InnerException;
                    retVal = sEx.ErrorCode;
                    log.DebugFormat("SynchronusCommandCenterClient: SendData error: {0} : Code: {1}", sEx.Message, sEx.ErrorCode);
                }
                else
                {
                    retVal = -1;
                }
            }
            catch (Exception ex)
            {
                log.DebugFormat("SynchronusCommandCenterClient: SendData error: {0}", ex.Message);
                retVal = -1;
            }
            return retVal;
        }

        private int ReceiveData(SslStream sslStream, StringBuilder sb)
        {
            int retVal = 0;
            try
            {
                sb.AppendFormat("ReceiveData using SslStream.");
                DateTime start = DateTime.Now;

                double timeStream = 0;
                sslStream.ReadTimeout = 30000;
                // The first read may wait 30 s; only the first 1024-byte chunk is decoded for
                // header parsing.
                int bytesRead = sslStream.Read(receiveBuffer, 0, receiveBuffer.Length);
                receiveStream.Write(receiveBuffer, 0, bytesRead);
                Decoder decode = Encoding.ASCII.GetDecoder();
                char[] charBuf = new char[decode.GetCharCount(receiveBuffer, 0, bytesRead)];
                decode.GetChars(receiveBuffer, 0, bytesRead, charBuf, 0);
                HtmlParser headerParser = new HtmlParser(new string(charBuf));
                int contentLength = headerParser.ContentLength;
                int headerLen = headerParser.GetHeaderLength();

                do
                {
                    // Later reads wait 500 ms each, and the loop stops when a read returns 0.
                    sslStream.ReadTimeout = 500;
                    bytesRead = sslStream.Read(receiveBuffer, 0, receiveBuffer.Length);
                    receiveStream.Write(receiveBuffer, 0, bytesRead);
                }
                while (bytesRead > 0);

                timeStream = (DateTime.Now - start).TotalSeconds;
                sb.AppendFormat("{0} bytes received in {1} seconds.\n", receiveStream.Length.ToString(), timeStream.ToString("F1"));
            }
            catch (IOException ioEx)
            {
                // An IOException that does not wrap a SocketException leaves the result at 0, so
                // the bytes read so far count as a successful reply.
                if (ioEx.InnerException is SocketException)
                {
                    SocketException sEx = (SocketException)ioEx.InnerException;
                    retVal = sEx.ErrorCode;
                    log.DebugFormat("SynchronusCommandCenterClient: ReceiveData error: {0} : Code: {1}", sEx.Message, sEx.ErrorCode);
                }
            }
            catch (Exception ex)
            {
                log.DebugFormat("SynchronusCommandCenterClient: ReceiveData error: {0}", ex.Message);
                retVal = -1;
            }
            return retVal;
        }
    }
}
