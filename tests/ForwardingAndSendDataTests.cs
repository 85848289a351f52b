using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Fenvevo.DeviceStandIn;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class ForwardingAndSendDataTests
	{
		/// <summary>Accepts connections on 127.0.0.0/8 and keeps what each one sends until it closes.</summary>
		static Task<List<byte[]>> Receive(TcpListener listener, int connections)
		{
			// Connections are handled one after another, and each is read until the sender closes
			// it, so a sender that keeps its socket open blocks the task.
			return Task.Run(() =>
			{
				var received = new List<byte[]>();
				for (int i = 0; i < connections; i++)
					using (TcpClient client = listener.AcceptTcpClient())
					{
						var data = new MemoryStream();
						client.GetStream().CopyTo(data);
						received.Add(data.ToArray());
					}
				return received;
			});
		}

		static TcpListener Listen()
		{
			// Port 0 lets the system choose a free port, read back from LocalEndpoint.
			var listener = new TcpListener(IPAddress.Any, 0);
			listener.Start();
			return listener;
		}

		/// <summary>
		/// Answers one connection over TLS 1.2 only, as a device's web server that takes no older protocol:
		/// gives back the request, its header and the body its Content-Length counts, or null when the
		/// client ends the handshake.
		/// </summary>
		static Task<string> ServeTls(TcpListener listener, X509Certificate2 certificate, byte[] reply)
		{
			return Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				using (var tls = new SslStream(client.GetStream()))
				{
					try
					{
						// Server certificate only, no client certificate, TLS 1.2 only, and no
						// revocation check.
						tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
					}
					catch (Exception e) when (e is IOException || e is AuthenticationException)
					{
						// A client that aborts the handshake, for example because it does not
						// trust the certificate, yields null.
						return null;
					}
					var request = new MemoryStream();
					var buffer = new byte[8192];
					// -1 means the header end has not been seen yet; afterwards length is the
					// total bytes expected, header plus body.
					int length = -1;
					while (length < 0 || request.Length < length)
					{
						int count = tls.Read(buffer, 0, buffer.Length);
						if (count == 0)
							break;
						request.Write(buffer, 0, count);
						// The whole buffer is decoded again on each read; with the blank line at
						// index 60 and "Content-Length: 17", length becomes 60 + 4 + 17 = 81.
						string text = Encoding.ASCII.GetString(request.ToArray());
						int end = text.IndexOf("\r\n\r\n");
						if (end >= 0 && length < 0)
							length = end + 4 + int.Parse(text.Split('\n').FirstOrDefault(l => l.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))?.Substring(15).Trim() ?? "0");
					}
					// The reply is written only after the full request has been read.
					tls.Write(reply, 0, reply.Length);
					return Encoding.ASCII.GetString(request.ToArray());
				}
			});
		}

		[Fact]
		public void RelaysARequestToTheDeviceWebServer()
		{
			Programs.LoadAddIns();
			TcpListener listener = Listen();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			Task<string> server = Task.Run(() =>
			{
				using (TcpClient client = listener.AcceptTcpClient())
				{
					var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
					string request = "";
					// Header lines are read until the first empty line and joined with "\n"; any
					// body is not read.
					for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
						request += line + "\n";
					byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhello");
					client.GetStream().Write(reply, 0, reply.Length);
					return request;
				}
			});

			// The incoming Host names another server and port, and the test checks that it is
			// replaced.
			byte[] response = new CommandCenterForwardingService().GetResponce("127.0.0.1", port,
				Encoding.ASCII.GetBytes("GET /start.htm HTTP/1.0\r\nHost: console.example:8080\r\n\r\n"));

			Assert.EndsWith("hello", Encoding.ASCII.GetString(response));
			// The device receives the device's address as Host, with no port.
			Assert.Contains("Host: 127.0.0.1\n", server.Result);
			listener.Stop();
		}

		[Fact]
		public void RelaysARequestOverTlsToATrustedDeviceOnly()
		{
			Programs.LoadAddIns();
			string pkcs12 = Programs.MakePkcs12("127.0.0.1", "secret");
			var certificate = new X509Certificate2(pkcs12, "secret");
			TcpListener listener = Listen();
			// The high bit of the port asks for TLS.
			int port = ((IPEndPoint)listener.LocalEndpoint).Port | 0x10000000;
			byte[] request = Encoding.ASCII.GetBytes("GET /start.htm HTTP/1.0\r\nHost: console.example\r\n\r\n");

			byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 5\r\n\r\nhello");
			Task<string> trusted = ServeTls(listener, certificate, reply);
			// The TLS server is already waiting before trust is granted; the trust is undone in
			// finally.
			Action untrust = Programs.Trust(pkcs12);
			byte[] response;
			try
			{
				response = new CommandCenterForwardingService().GetResponce("127.0.0.1", port, request);
			}
			finally
			{
				untrust();
			}
			Assert.EndsWith("hello", Encoding.ASCII.GetString(response));
			// Over TLS the raw request text is returned unchanged, so its lines keep CRLF.
			Assert.Contains("Host: 127.0.0.1\r\n", trusted.Result);

			// Once the machine no longer trusts the device's certificate, nothing is sent to it.
			Task<string> untrusted = ServeTls(listener, certificate, reply);
			// Once trust is removed, the service returns an empty response and the server sees its
			// handshake end, which makes it return null.
			Assert.Empty(new CommandCenterForwardingService().GetResponce("127.0.0.1", port, request));
			Assert.Null(untrusted.Result);
			listener.Stop();
		}

		[Fact]
		public void GivesUpOnADeviceThatNeverReplies()
		{
			Programs.LoadAddIns();
			TcpListener listener = Listen();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// The connection is accepted but never written to.
			Task<TcpClient> silent = Task.Run(() => listener.AcceptTcpClient());

			Task<byte[]> forwarded = Task.Run(() => new CommandCenterForwardingService().GetResponce("127.0.0.1", port,
				Encoding.ASCII.GetBytes("GET /start.htm HTTP/1.0\r\nHost: console.example\r\n\r\n")));

			// The reply is waited for, then read, 30 s each at the most.
			Assert.True(forwarded.Wait(90000));
			Assert.Empty(forwarded.Result);
			silent.Result.Close();
			listener.Stop();
		}

		[Fact]
		public void ChangesTheCommandCenterPassword()
		{
			Programs.LoadAddIns();
			var service = new CommandCenterForwardingService();
			// The third entry has an address with no device and no model, so it should fail while
			// the others succeed.
			var devices = new[] { Programs.Device("127.0.0.1", "NA-3500 MFP", null), Programs.Device("127.0.0.2", "NA-1200 Printer", null), Programs.Device("127.0.0.9", null, null) };

			ChangePasswordResult[] results = service.ChangePassword(devices, "changed01");

			// Results come in the order of the devices given.
			Assert.Equal(new[] { true, true, false }, results.Select(r => r.IsSuccessful));
			Assert.False(string.IsNullOrEmpty(results[2].Message));
			Assert.Equal("changed01", Devices.Find("127.0.0.2").CommandCenterPassword);
			// The login passwords are updated to the new password so that the second change can
			// authenticate and set "admin00" on the first two devices.
			foreach (CommunicationInfo device in devices)
				device.LoginParams.CommandCenterPassword = "changed01";
			Assert.True(service.ChangePassword(devices.Take(2).ToArray(), "admin00").All(r => r.IsSuccessful));
		}

		[Fact]
		public void SendsDataToDevicesOverTcp()
		{
			Programs.LoadAddIns();
			TcpListener listener = Listen();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			// Two connections are expected, one per device, and both reach the same listener.
			Task<List<byte[]>> received = Receive(listener, 2);
			byte[] data = Encoding.ASCII.GetBytes("\u001b%-12345X@PJL\r\nprint me");

			// The same port is used for both device addresses.
			SessionResult result = new TCPSendDataService().TCPSendData(
				new[] { Programs.Device("127.0.0.1", "NA-3500 MFP", null), Programs.Device("127.0.0.2", "NA-1200 Printer", null) }, port, data);

			Assert.Equal(StatusEnum.Success, result.SessionStatus);
			// A device that was sent to has an empty string as its result.
			Assert.Equal("", result.DeviceResults["127.0.0.2"]);
			// Each connection received exactly the data, unchanged.
			Assert.All(received.Result, bytes => Assert.Equal(data, bytes));
			listener.Stop();
		}

		[Fact]
		public void RefusesToSendWithAWrongPassword()
		{
			Programs.LoadAddIns();
			SessionResult result = new TCPSendDataService().TCPSendData(
				new[] { Programs.Device("127.0.0.1", "NA-3500 MFP", null, "wrong") }, 9, new byte[] { 1 });

			Assert.Equal(StatusEnum.Error, result.SessionStatus);
			Assert.Equal("Authentication error", result.DeviceResults["127.0.0.1"]);
		}

		[Fact]
		public void AnswersForEveryDeviceOfALongOrFaultyList()
		{
			Programs.LoadAddIns();
			// More devices than one wait takes at once.
			CommunicationInfo[] many = Enumerable.Range(1, 65).Select(i => Programs.Device("127.0.0.1", "NA-3500 MFP", null, "wrong")).ToArray();
			// DeviceResults is keyed by address, so giving the last entry its own address lets the
			// test find the result of the 65th device.
			many[64].IPAddress = "127.0.0.2";

			SessionResult result = new TCPSendDataService().TCPSendData(many, 9, new byte[] { 1 });

			Assert.Equal(StatusEnum.Error, result.SessionStatus);
			Assert.Equal("Authentication error", result.DeviceResults["127.0.0.2"]);

			// A device without an address is answered for, and the others are still sent to.
			result = new TCPSendDataService().TCPSendData(new[] { Programs.Device(null, null, null), Programs.Device("127.0.0.1", "NA-3500 MFP", null, "wrong") }, 9, new byte[] { 1 });

			Assert.Equal(StatusEnum.Error, result.SessionStatus);
			// A device with a null address is reported under the empty key.
			Assert.Equal("Unexpected response", result.DeviceResults[""]);
			Assert.Equal("Authentication error", result.DeviceResults["127.0.0.1"]);
		}

		[Fact]
		public void PostsAnIppPrintJobOverHttpsToATrustedDeviceOnly()
		{
			Programs.LoadAddIns();
			string pkcs12 = Programs.MakePkcs12("127.0.0.1", "secret");
			var certificate = new X509Certificate2(pkcs12, "secret");
			TcpListener listener = Listen();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			byte[] ipp = { 1, 1, 0, 0, 0, 0, 0, 1, 3 };
			// The Content-Length is the IPP body's byte count (9), and Connection: close asks the
			// client to drop the connection after the reply.
			byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/ipp\r\nContent-Length: " + ipp.Length + "\r\nConnection: close\r\n\r\n").Concat(ipp).ToArray();
			byte[] data = Encoding.ASCII.GetBytes("print me securely");
			CommunicationInfo[] device = { Programs.Device("127.0.0.1", "NA-3500 MFP", null) };

			Task<string> server = ServeTls(listener, certificate, reply);
			Action untrust = Programs.Trust(pkcs12);
			SessionResult result;
			try
			{
				// The second argument carries the port and path that are used for the device.
				result = new TCPSendDataService().IppsSendData(device, ":" + port + "/ipp/print", data);
			}
			finally
			{
				untrust();
			}

			Assert.Equal(StatusEnum.Success, result.SessionStatus);
			// The device must see a POST to the path, an application/ipp content type and the data
			// at the end of the body.
			Assert.StartsWith("POST /ipp/print", server.Result);
			Assert.Contains("application/ipp", server.Result);
			Assert.EndsWith("print me securely", server.Result);

			// A device whose certificate this machine does not trust gets no print data.
			server = ServeTls(listener, certificate, reply);
			// Without trust the session ends in error, and the server's null shows the handshake
			// was abandoned before any data was sent.
			Assert.Equal(StatusEnum.Error, new TCPSendDataService().IppsSendData(device, ":" + port + "/ipp/print", data).SessionStatus);
			Assert.Null(server.Result);
			listener.Stop();
		}
	}
}
