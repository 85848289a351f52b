// Stand-in for the Fenvevo firmware controller (the device maker's) and its file transport. The
// controller installs firmware on the device stand-in (Devices.cs): a firmware file here is a plain
// XML file, <firmware model="..." version="..." />. The HTTP server that serves the repository,
// the TCP write/read and the FTP put work for real against the address given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Fenvevo.Core.Adaptors.Ftp;
using Fenvevo.Core.Adaptors.Snmp;
using Fenvevo.Core.Adaptors.Soap;
using Fenvevo.Core.Adaptors.Tcp;
using Fenvevo.DeviceStandIn;

namespace Fenvevo.Device.Controllers.FirmwareController
{
	public enum FirmwareStatus { OK, CORRUPTED }

	public class UpgradeSource
	{
		public UpgradeSource(string path)
		{
			Path = path;
		}

		public string Path { get; }
	}

	/// <summary>A firmware file as the controller read it.</summary>
	public class Firmware
	{
		public FirmwareStatus Status { get; set; }
		public string ModelName { get; set; }
		public string Version { get; set; }
	}

	/// <summary>The device to upgrade; its FTP parameters carry the login.</summary>
	public class UpgradeTarget
	{
		public UpgradeTarget(string address)
		{
			Address = address;
		}

		public string Address { get; }
		public string ModelName { get; set; }
		public SnmpParams SnmpParams { get; set; }
		public TcpParams TcpParams { get; set; }
		public FtpParams FtpParams { get; set; }
		public SoapParams SoapParams { get; set; }
	}

	public class UpgradeProgress
	{
		public int Percentage { get; set; }
		public string Message { get; set; }
	}

	/// <summary>0 for success, else 1 and the reason.</summary>
	public class UpgradeResult
	{
		public int Result { get; set; }
		public string Message { get; set; }
	}

	public interface IFirmwareController
	{
		event FirmwareController.ProgressEventHandler ProgressReport;
		event FirmwareController.FinishEventHandler FinishReport;
		Firmware GetFirmware(UpgradeSource source);
		void Upgrade(Firmware firmware, UpgradeTarget[] targets, bool automatic);
	}

	public class FirmwareController : IFirmwareController
	{
		public delegate void ProgressEventHandler(Firmware firmware, UpgradeTarget target, UpgradeProgress progress);

		public delegate void FinishEventHandler(Firmware firmware, UpgradeTarget target, UpgradeResult result);

		public event ProgressEventHandler ProgressReport;
		public event FinishEventHandler FinishReport;

		public static IFirmwareController GetController() => new FirmwareController();

		/// <summary>Reads the firmware file; one that is missing or not a firmware description is CORRUPTED.</summary>
		public Firmware GetFirmware(UpgradeSource source)
		{
			try
			{
				var document = new XmlDocument();
				document.Load(source.Path);
				XmlElement root = document.DocumentElement;
				if (root.Name == "firmware" && root.GetAttribute("version").Length > 0)
					return new Firmware { Status = FirmwareStatus.OK, ModelName = root.GetAttribute("model"), Version = root.GetAttribute("version") };
			}
			catch (Exception)
			{
				// Not readable as a firmware description.
			}
			return new Firmware { Status = FirmwareStatus.CORRUPTED };
		}

		/// <summary>Installs the firmware on each target in the background, reporting progress and the finish.</summary>
		public void Upgrade(Firmware firmware, UpgradeTarget[] targets, bool automatic)
		{
			foreach (UpgradeTarget target in targets)
				new Thread(() => FinishReport?.Invoke(firmware, target, Install(firmware, target))) { IsBackground = true }.Start();
		}

		UpgradeResult Install(Firmware firmware, UpgradeTarget target)
		{
			for (int percentage = 0; percentage < 100; percentage += 25)
			{
				ProgressReport?.Invoke(firmware, target, new UpgradeProgress { Percentage = percentage, Message = "Sending firmware" });
				Thread.Sleep(100);
			}
			DeviceStandIn.Device device = Devices.Find(target.Address);
			if (device == null)
				return new UpgradeResult { Result = 1, Message = "No Response" };
			lock (device)
			{
				if (target.FtpParams == null || !device.Accepts(target.FtpParams.User, target.FtpParams.Pass))
					return new UpgradeResult { Result = 1, Message = "Authentication failed" };
				if (firmware.ModelName.Length > 0 && firmware.ModelName != device.Model.Name)
					return new UpgradeResult { Result = 1, Message = "Firmware is not for " + device.Model.Name };
				device.Properties[5014] = firmware.Version;
				device.History.Add("firmware:" + firmware.Version);
			}
			ProgressReport?.Invoke(firmware, target, new UpgradeProgress { Percentage = 100, Message = "Done" });
			return new UpgradeResult { Result = 0, Message = string.Empty };
		}
	}
}

namespace Fenvevo.Device.Controllers.FirmwareController.HttpServer
{
	public interface IHttpServerAgent
	{
		void StartServer(IPAddress targetAddress);
		void StopServer();
		string GetServerUrl();
		string GetServerFilePath(string fileFullPath);
	}

	public static class HttpServerAgentFactory
	{
		public static IHttpServerAgent GetHttpServerAgent() => new HttpServerAgent();
	}

	/// <summary>Serves the files it was given paths for, over HTTP on a free port of this machine.</summary>
	class HttpServerAgent : IHttpServerAgent
	{
		readonly Dictionary<string, string> files = new Dictionary<string, string>();
		HttpListener listener;
		string url;

		/// <summary>Listens on the local address the target reaches this machine by.</summary>
		public void StartServer(IPAddress targetAddress)
		{
			StopServer();
			IPAddress local;
			using (var probe = new Socket(targetAddress.AddressFamily, SocketType.Dgram, ProtocolType.Udp))
			{
				probe.Connect(targetAddress, 9);
				local = ((IPEndPoint)probe.LocalEndPoint).Address;
			}
			int port;
			var free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			port = ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			url = "http://" + (local.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + local + "]" : local.ToString()) + ":" + port;
			listener = new HttpListener();
			listener.Prefixes.Add("http://+:" + port + "/");
			listener.Start();
			HttpListener running = listener;
			new Thread(() => Serve(running)) { IsBackground = true }.Start();
		}

		void Serve(HttpListener running)
		{
			try
			{
				while (running.IsListening)
				{
					HttpListenerContext context = running.GetContext();
					string path;
					lock (files)
						files.TryGetValue(context.Request.Url.AbsolutePath, out path);
					if (path != null && File.Exists(path))
					{
						byte[] data = File.ReadAllBytes(path);
						context.Response.ContentLength64 = data.Length;
						context.Response.OutputStream.Write(data, 0, data.Length);
					}
					else
						context.Response.StatusCode = 404;
					context.Response.Close();
				}
			}
			catch (Exception)
			{
				// The listener was stopped.
			}
		}

		public void StopServer()
		{
			listener?.Close();
			listener = null;
		}

		public string GetServerUrl() => url;

		/// <summary>The path under the server's address that serves the file.</summary>
		public string GetServerFilePath(string fileFullPath)
		{
			string path = "/firmware/" + Uri.EscapeDataString(Path.GetFileName(fileFullPath));
			lock (files)
				files[path] = fileFullPath;
			return path;
		}
	}
}

namespace Fenvevo.Device.Controllers.FirmwareController.DeviceCommunicator
{
	public class ResponseData
	{
		public string Data { get; set; }
	}

	public interface IDeviceCommunicator
	{
		void TcpWriteData(TcpParams tcpParams, string data);
		ResponseData TcpReadData(TcpParams tcpParams);
		int FtpPutFile(FtpParams ftpParams, byte[] data, string remotePath);
	}

	public static class DeviceCommunicatorFactory
	{
		public static IDeviceCommunicator GetDeviceAccessor() => new DeviceCommunicator();
	}

	/// <summary>Writes to a device port and later reads its reply on the same connection; puts files by FTP.</summary>
	class DeviceCommunicator : IDeviceCommunicator
	{
		readonly Dictionary<string, TcpClient> connections = new Dictionary<string, TcpClient>();

		public void TcpWriteData(TcpParams tcpParams, string data)
		{
			var client = new TcpClient();
			client.Connect(tcpParams.Address, tcpParams.Port);
			client.ReceiveTimeout = tcpParams.Timeout;
			byte[] bytes = Encoding.ASCII.GetBytes(data);
			client.GetStream().Write(bytes, 0, bytes.Length);
			lock (connections)
			{
				TcpClient old;
				if (connections.TryGetValue(tcpParams.Address + ":" + tcpParams.Port, out old))
					old.Close();
				connections[tcpParams.Address + ":" + tcpParams.Port] = client;
			}
		}

		/// <summary>What the device sent back on the connection of the last write, until it closed or went quiet.</summary>
		public ResponseData TcpReadData(TcpParams tcpParams)
		{
			TcpClient client;
			lock (connections)
			{
				if (!connections.TryGetValue(tcpParams.Address + ":" + tcpParams.Port, out client))
					return new ResponseData { Data = string.Empty };
				connections.Remove(tcpParams.Address + ":" + tcpParams.Port);
			}
			var reply = new MemoryStream();
			try
			{
				var buffer = new byte[4096];
				int count;
				while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
					reply.Write(buffer, 0, count);
			}
			catch (IOException)
			{
				// No more data within the timeout.
			}
			client.Close();
			return new ResponseData { Data = Encoding.ASCII.GetString(reply.ToArray()) };
		}

		/// <summary>0 OK, 1 unknown error, 2 authentication error, 3 timeout.</summary>
		public int FtpPutFile(FtpParams ftpParams, byte[] data, string remotePath)
		{
			try
			{
				var request = (FtpWebRequest)WebRequest.Create("ftp://" + ftpParams.Address + ":" + ftpParams.Port + "/" + remotePath.Replace('\\', '/'));
				request.Method = WebRequestMethods.Ftp.UploadFile;
				request.Credentials = new NetworkCredential(ftpParams.User, ftpParams.Pass);
				request.Timeout = ftpParams.Timeout;
				request.UsePassive = true;
				using (Stream stream = request.GetRequestStream())
					stream.Write(data, 0, data.Length);
				using (request.GetResponse())
					return 0;
			}
			catch (WebException e)
			{
				var response = e.Response as FtpWebResponse;
				if (response != null && response.StatusCode == FtpStatusCode.NotLoggedIn)
					return 2;
				return e.Status == WebExceptionStatus.Timeout ? 3 : 1;
			}
		}
	}
}

namespace Fenvevo.Device.Controllers.DeviceController.Session
{
	/// <summary>The device sessions the controllers keep open, by address.</summary>
	public class SessionCacheManager
	{
		readonly Dictionary<string, object> sessions = new Dictionary<string, object>();

		public static SessionCacheManager Instance { get; } = new SessionCacheManager();

		public void DestroySession(string address)
		{
			lock (sessions)
				sessions.Remove(address);
		}
	}
}
