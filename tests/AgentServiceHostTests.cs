using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class AgentServiceHostTests
	{
		[Fact]
		public void RunsUnderMonoServiceAndStops()
		{
			string agentLog = Path.Combine(Programs.Out, "logs", "agent.log");
			string sysInfoLog = Path.Combine(Programs.Out, "logs", "sysinfo.log");
			long logStart = File.Exists(agentLog) ? new FileInfo(agentLog).Length : 0;
			long sysInfoStart = File.Exists(sysInfoLog) ? new FileInfo(sysInfoLog).Length : 0;
			var info = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".lock") + " AgentServiceHost.exe")
			{
				UseShellExecute = false,
				WorkingDirectory = Path.Combine(Programs.Out, "bin"),
			};
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["MONO_THREADS_PER_CPU"] = "50";
			using (var service = Process.Start(info))
			{
				bool alive = false;
				for (int attempt = 0; attempt < 60 && !alive; attempt++)
				{
					try
					{
						alive = Programs.Call<IAgentStatusService, bool>("AgentStatusService", status => status.agent_alive());
					}
					// Until the host has opened this service, Mono's listener on the port answers 400 for its
					// path, which comes as a WebException.
					catch (Exception e) when (e is CommunicationException || e is System.Net.WebException)
					{
						Thread.Sleep(500);
					}
				}
				// The system information is collected beside the start; its last line is the daylight saving period.
				Programs.WaitUntil(() => Tail(sysInfoLog, sysInfoStart).Contains("Daylight saving time for year"));
				Process.Start("kill", service.Id.ToString()).WaitForExit();
				bool stopped = service.WaitForExit(Programs.ExitWait);
				// A service left running would hold the port for the tests after this one.
				if (!stopped)
					service.Kill();
				Assert.True(stopped);
				Assert.True(alive);
			}

			string log = Tail(agentLog, logStart);
			Assert.Contains("Agent Service is available for requests.", log);
			Assert.Contains("Services were stopped.", log);
			string sysInfo = Tail(sysInfoLog, sysInfoStart);
			Assert.Contains("Processor: ", sysInfo);
			Assert.Contains("Logical Processors: ", sysInfo);
			Assert.Contains("Standard time name:", sysInfo);
			Assert.DoesNotContain("Cannot write System information.", sysInfo);
		}

		/// <summary>What a log file holds from the position given on, read while the service may still write it.</summary>
		static string Tail(string file, long start)
		{
			if (!File.Exists(file))
				return string.Empty;
			using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				stream.Position = start;
				return new StreamReader(stream).ReadToEnd();
			}
		}

		[Theory]
		[InlineData(2.0, "25", "en-US")]
		[InlineData(0.2, "15", "en-US")]
		[InlineData(9.0, "35", "en-US")]
		// The file's bounds are written with a dot, whatever decimal separator the machine uses.
		[InlineData(2.0, "25", "de-DE")]
		public void ChoosesTheThreadCategoryByClockSpeed(double clockGHz, string discoveryThreads, string culture)
		{
			MethodInfo choose = Assembly.LoadFrom(Programs.Bin("AgentServiceHost.exe"))
				.GetType("NetAdmin.Agent.AgentServiceHost.AgentServiceHost")
				.GetMethod("GetThreadValuesFromConfig", BindingFlags.NonPublic | BindingFlags.Static);
			var resources = new Dictionary<string, object> { { "AddressWidth", 64u }, { "MaxClockSpeed", clockGHz } };
			System.Globalization.CultureInfo machineCulture = Thread.CurrentThread.CurrentCulture;
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(culture);
			Dictionary<string, uint> values;
			try
			{
				values = (Dictionary<string, uint>)choose.Invoke(null, new object[] { log4net.LogManager.GetLogger("agent.log"), Path.Combine(Programs.Out, "conf", "threadingconf.xml"), resources });
			}
			finally
			{
				Thread.CurrentThread.CurrentCulture = machineCulture;
			}

			Assert.Equal(discoveryThreads, values["DeviceDiscoveryService"].ToString());
		}
	}
}
