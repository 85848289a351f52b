namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;

    /// <summary>
    /// Sends a raw HTTP request to the host of an address and returns the raw reply.
    /// </summary>
    public class HttpRequestResponse
    {
        private readonly byte[] request;
        private readonly Uri address;

        /// <summary>
        /// The port the request goes to.
        /// </summary>
        public int PROXY_PORT = 80;

        public HttpRequestResponse(byte[] request, string address)
        {
            this.request = request;
            this.address = new Uri(address);
        }

        /// <summary>
        /// Sends the request and reads the reply: its headers, then as many body bytes as its
        /// Content-Length gives, or everything until the server closes the connection.
        /// </summary>
        public byte[] SendRequest()
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(address.DnsSafeHost, PROXY_PORT);
                client.ReceiveTimeout = 30000;
                NetworkStream stream = client.GetStream();
                stream.Write(request, 0, request.Length);

                MemoryStream reply = new MemoryStream();
                byte[] buffer = new byte[8192];
                long expected = -1;
                int count;
                while ((expected < 0 || reply.Length < expected) && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    reply.Write(buffer, 0, count);
                    if (expected >= 0)
                    {
                        continue;
                    }
                    string text = Encoding.ASCII.GetString(reply.GetBuffer(), 0, (int)reply.Length);
                    int headerEnd = text.IndexOf("\r\n\r\n");
                    int lengthAt = text.IndexOf("\r\nContent-Length:", StringComparison.OrdinalIgnoreCase);
                    if (headerEnd >= 0 && lengthAt >= 0 && lengthAt < headerEnd)
                    {
                        int valueStart = lengthAt + "\r\nContent-Length:".Length;
                        expected = headerEnd + 4 + long.Parse(text.Substring(valueStart, text.IndexOf("\r\n", valueStart) - valueStart).Trim());
                    }
                }
                return reply.ToArray();
            }
        }
    }
}
