// Stand-in for WMI's System.Management, which Mono does not implement (its searcher throws
// NotImplementedException): only the members the service host calls. It answers the
// Win32_OperatingSystem and Win32_Processor queries from this machine (/proc, uname); any other
// class gives no objects.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
	/// <summary>One answer of a query: its properties by name, case-insensitive; an unknown one is null.</summary>
	public class ManagementObject
	{
		readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		internal ManagementObject(Dictionary<string, object> values)
		{
			foreach (var value in values)
				properties[value.Key] = value.Value;
		}

		public object this[string propertyName]
		{
			get
			{
				object value;
				return properties.TryGetValue(propertyName, out value) ? value : null;
			}
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		readonly string className;

		/// <summary>Takes a "SELECT * FROM &lt;class&gt; [WHERE ...]" query.</summary>
		public ManagementObjectSearcher(string queryString)
		{
			className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
		}

		public List<ManagementObject> Get()
		{
			var result = new List<ManagementObject>();
			if (className.Equals("Win32_OperatingSystem", StringComparison.OrdinalIgnoreCase))
			{
				result.Add(new ManagementObject(new Dictionary<string, object>
				{
					{ "Name", ReadField("/etc/os-release", "PRETTY_NAME", '=').Trim('"') },
					{ "Version", File.ReadAllText("/proc/sys/kernel/osrelease").Trim() },
					{ "Manufacturer", File.ReadAllText("/proc/sys/kernel/ostype").Trim() },
					{ "CSName", Environment.MachineName },
					// There is no Windows directory here: this machine's system root stands in for it.
					{ "WindowsDirectory", "/" },
					// kB, as WMI gives it.
					{ "TotalVisibleMemorySize", ReadField("/proc/meminfo", "MemTotal", ':').Split(' ')[0] },
				}));
			}
			else if (className.Equals("Win32_Processor", StringComparison.OrdinalIgnoreCase))
			{
				string maxMHz = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
				result.Add(new ManagementObject(new Dictionary<string, object>
				{
					{ "Caption", ReadField("/proc/cpuinfo", "model name", ':') },
					{ "AddressWidth", (IntPtr.Size * 8).ToString() },
					// MHz, as WMI gives it.
					{ "MaxClockSpeed", File.Exists(maxMHz)
						? (long.Parse(File.ReadAllText(maxMHz).Trim()) / 1000).ToString()
						: ((long)double.Parse(ReadField("/proc/cpuinfo", "cpu MHz", ':'), Globalization.CultureInfo.InvariantCulture)).ToString() },
				}));
			}
			return result;
		}

		/// <summary>The value of the first "name SEPARATOR value" line of a file, trimmed; empty when none.</summary>
		static string ReadField(string file, string name, char separator)
		{
			string line = File.Exists(file)
				? File.ReadAllLines(file).FirstOrDefault(l => l.Split(separator)[0].Trim() == name)
				: null;
			return line == null ? string.Empty : line.Substring(line.IndexOf(separator) + 1).Trim();
		}

		public void Dispose()
		{
		}
	}
}
