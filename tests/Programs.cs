using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetAdmin.Agent.Tests
{
	/// <summary>Finds the run tree under out/ and starts its programs under Mono.</summary>
	static class Programs
	{
		public static readonly string Out = FindOut();

		/// <summary>
		/// How long a host may take to exit once stopped, in ms. At its end Mono waits for the thread
		/// pool's parked workers, which wake after 5 to 60 s when the shutdown does not reach them.
		/// </summary>
		public const int ExitWait = 90000;

		public static string Bin(string file) => Path.Combine(Out, "bin", file);

		static string FindOut()
		{
			var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			while (!Directory.Exists(Path.Combine(dir.FullName, "out", "bin")))
				dir = dir.Parent;
			return Path.Combine(dir.FullName, "out");
		}

		public static Process Start(string exe, string args, string workDir = null)
		{
			var info = new ProcessStartInfo("mono", "\"" + Bin(exe) + "\" " + args)
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				WorkingDirectory = workDir ?? Path.Combine(Out, "bin"),
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["MONO_THREADS_PER_CPU"] = "50";
			return Process.Start(info);
		}

		/// <summary>Loads the add-in tree once from the shipped .addin files under out/system, as the hosts do.</summary>
		public static void LoadAddIns()
		{
			lock (typeof(Programs))
			{
				if (addInsLoaded)
					return;
				var coreStartup = new ICSharpCode.Core.CoreStartup("Agent");
				coreStartup.AddAddInsFromDirectory(Path.Combine(Out, "system"));
				coreStartup.RunInitialization();
				addInsLoaded = true;
			}
		}

		static bool addInsLoaded;

		/// <summary>How a console addresses a device of the device stand-in (devices.xml).</summary>
		public static CommunicationInfo Device(string address, string model, string moid, string password = "Admin")
		{
			return new CommunicationInfo
			{
				IPAddress = address,
				SnmpTarget = new Fenvevo.Core.Adaptors.Snmp.SnmpTarget(),
				LoginParams = new LoginParams { Login = "Admin", Password = password, CommandCenterPassword = "admin00" },
				AdditionalParams = new AdditionalParams { BaseModelName = model, MOID = moid },
			};
		}

		/// <summary>
		/// A self-signed certificate and its key as a PKCS#12 file made by openssl, with the password given;
		/// cert.pem and key.pem stay beside it.
		/// </summary>
		public static string MakePkcs12(string subject, string password)
		{
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			OpenSsl(dir, "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=" + subject + " -keyout key.pem -out cert.pem");
			OpenSsl(dir, "pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -inkey key.pem -in cert.pem -out cert.p12 -passout pass:" + password);
			return Path.Combine(dir, "cert.p12");
		}

		/// <summary>Runs openssl in the folder given; gives back what it printed.</summary>
		public static string OpenSsl(string dir, string command)
		{
			using (var openssl = Process.Start(new ProcessStartInfo("openssl", command) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true }))
			{
				// Both pipes are drained at once, so neither can fill and stall openssl.
				System.Threading.Tasks.Task<string> output = openssl.StandardOutput.ReadToEndAsync();
				openssl.StandardError.ReadToEnd();
				openssl.WaitForExit();
				return output.Result;
			}
		}

		/// <summary>
		/// Makes Mono trust the certificate of a MakePkcs12 file until the action given back runs: TLS
		/// reads the trusted certificates as hashed PEM files, certificate chains from the user's root store.
		/// </summary>
		public static Action Trust(string pkcs12)
		{
			string dir = Path.GetDirectoryName(pkcs12);
			var certificate = new X509Certificate2(Path.Combine(dir, "cert.pem"));
			string trusted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust",
				OpenSsl(dir, "x509 -noout -subject_hash -in cert.pem").Trim() + ".0");
			Directory.CreateDirectory(Path.GetDirectoryName(trusted));
			File.Copy(Path.Combine(dir, "cert.pem"), trusted, true);
			var roots = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
			roots.Open(OpenFlags.ReadWrite);
			roots.Add(certificate);
			roots.Close();
			return () =>
			{
				File.Delete(trusted);
				roots.Open(OpenFlags.ReadWrite);
				roots.Remove(certificate);
				roots.Close();
			};
		}

		/// <summary>Polls every 100 ms, at most the given number of times, until the condition holds.</summary>
		public static void WaitUntil(Func<bool> condition, int attempts = 100)
		{
			for (int i = 0; i < attempts && !condition(); i++)
				System.Threading.Thread.Sleep(100);
		}

		/// <summary>Calls a service of the running host through its contract over HTTP, then closes the channel.</summary>
		public static TResult Call<TContract, TResult>(string name, Func<TContract, TResult> call)
		{
			var factory = new ChannelFactory<TContract>(new BasicHttpBinding(), "http://localhost:8731/" + name);
			TContract channel = factory.CreateChannel();
			TResult result = call(channel);
			// The channel is closed too, so the host has no open connection to wait for when it stops.
			((IClientChannel)channel).Close();
			factory.Close();
			return result;
		}

		public static string Run(string exe, string args, string workDir = null)
		{
			using (var process = Start(exe, args, workDir))
			{
				string output = process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return output;
			}
		}
	}
}
