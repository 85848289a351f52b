/*
 * Tests the agent status facade in process and the console host over HTTP. The first three tests
 * load the add-ins, then check the facade's answers against versions.xml, or hand it an update
 * archive built in memory with DotNetZip. The last test starts AgentConsoleHost.exe, calls two
 * services through their contracts, and stops the host with an empty line on standard input.
 */
using System.IO;
using System.Xml;
using Ionic.Zip;
using Xunit;

namespace NetAdmin.Agent.Tests
{
	public class AgentStatusTests
	{
		/// <summary>
		/// The definitions file whose agent and modelsupport version attributes the facade must
		/// report. The update test expects its model file to land in the models folder beside it.
		/// </summary>
		static string VersionsFile => Path.Combine(Programs.Out, "system", "Device.Base", "def", "versions.xml");

		[Fact]
		public void ReportsAgentStatusThroughTheFacade()
		{
			Programs.LoadAddIns();
			var service = new AgentStatusService();
			var versions = new XmlDocument();
			versions.Load(VersionsFile);

			Assert.True(service.agent_alive());
			Assert.Equal(versions.SelectSingleNode("versions/agent/@version").Value, service.get_agent_version());
			Assert.Equal(int.Parse(versions.SelectSingleNode("versions/modelsupport/@version").Value), service.get_model_support_revision());
		}

		[Fact]
		public void RefusesAnUpdateWithoutModelFiles()
		{
			Programs.LoadAddIns();
			var service = new AgentStatusService();
			int revision = service.get_model_support_revision();
			// The revision is read from the service first, so each run's archive asks for one more
			// than whatever an earlier run left behind.
			var archive = new MemoryStream();
			using (var zip = new ZipFile())
			{
				// The archive raises the revision but holds no model file, so the update must be
				// refused and the revision left as it was.
				zip.AddEntry("versions.xml", "<versions><modelsupport version=\"" + (revision + 1) + "\" /></versions>");
				zip.Save(archive);
			}

			Assert.False(service.update_model_support(archive.ToArray()));
			Assert.Equal(revision, service.get_model_support_revision());
		}

		[Fact]
		public void UpdatesModelSupportWithItsSubfolders()
		{
			Programs.LoadAddIns();
			var service = new AgentStatusService();
			int revision = service.get_model_support_revision();
			// The archive entry's path starts with shared/def/models, yet the file is checked in
			// the models folder beside versions.xml. The test passes only if the update lands that
			// subfolder there.
			string modelFile = Path.Combine(Path.GetDirectoryName(VersionsFile), "models", "NA-3500 MFP.xml");
			var archive = new MemoryStream();
			using (var zip = new ZipFile())
			{
				zip.AddEntry("versions.xml", "<versions><modelsupport version=\"" + (revision + 1) + "\" /></versions>");
				zip.AddEntry("shared/def/models/NA-3500 MFP.xml", "<model name=\"NA-3500 MFP\" revision=\"" + (revision + 1) + "\" />");
				zip.Save(archive);
			}

			Assert.True(service.update_model_support(archive.ToArray()));
			Assert.Equal(revision + 1, service.get_model_support_revision());
			Assert.Contains("revision=\"" + (revision + 1) + "\"", File.ReadAllText(modelFile));
		}

		[Fact]
		public void ConsoleHostAnswersOverHttp()
		{
			using (var host = Programs.Start("AgentConsoleHost.exe", ""))
			{
				try
				{
					// ReadLine blocks until the host writes its first line, so the calls below
					// come only after the host reports ready.
					Assert.Equal("The service is ready.", host.StandardOutput.ReadLine());
					bool alive = Programs.Call<IAgentStatusService, bool>("AgentStatusService", service => service.agent_alive());
					// A SessionResult read back through the contract, as a console reads it.
					SessionResult refused = Programs.Call<IDeviceRestartService, SessionResult>("DeviceRestartService",
						service => service.RestartDevice(Programs.Device("127.0.0.2", "NA-1200 Printer", null, "wrong")));
					// The empty line ends the host. WaitForExit bounds the wait by
					// Programs.ExitWait, and the finally kills a host that outlives it.
					host.StandardInput.WriteLine();
					Assert.True(host.WaitForExit(Programs.ExitWait));
					Assert.True(alive);
					Assert.Equal(StatusEnum.Error, refused.SessionStatus);
					// The refusal comes back per device, keyed by its address, as the localization
					// key rather than a text.
					Assert.Equal("authenticationError", refused.DeviceResults["127.0.0.2"]);
				}
				finally
				{
					// A host left running would hold the port for the tests after this one.
					if (!host.HasExited)
						host.Kill();
				}
			}
		}
	}
}
