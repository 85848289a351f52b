// Stand-in for ICSharpCode.Core, the add-in core: only the members the hosts and facades call.
// CoreStartup collects *.addin XML files; AddInTree builds the classes they register under a path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;

namespace ICSharpCode.Core
{
	public class CoreStartup
	{
		readonly List<string> addInFiles = new List<string>();

		public CoreStartup(string applicationName)
		{
		}

		public string PropertiesName { get; set; }

		public void StartCoreServices()
		{
		}

		/// <summary>Collects the .addin files in the folder and its sub-folders; a missing folder adds none.</summary>
		public void AddAddInsFromDirectory(string addInDir)
		{
			if (Directory.Exists(addInDir))
				addInFiles.AddRange(Directory.GetFiles(addInDir, "*.addin", SearchOption.AllDirectories));
		}

		/// <summary>Loads every collected .addin file into the add-in tree.</summary>
		public void RunInitialization()
		{
			foreach (string file in addInFiles)
				AddInTree.Load(file);
		}
	}

	public static class AddInTree
	{
		static readonly Dictionary<string, List<Func<object>>> paths = new Dictionary<string, List<Func<object>>>();

		/// <summary>
		/// Reads one .addin file: its Runtime/Import assemblies are loaded from the file's folder and
		/// each Path/Class entry is registered under the path's name.
		/// </summary>
		public static void Load(string addInFile)
		{
			var document = new XmlDocument();
			document.Load(addInFile);
			string folder = Path.GetDirectoryName(Path.GetFullPath(addInFile));
			var assemblies = new List<Assembly>();
			foreach (XmlElement import in document.SelectNodes("/AddIn/Runtime/Import"))
				assemblies.Add(Assembly.LoadFrom(Path.Combine(folder, import.GetAttribute("assembly"))));

			lock (paths)
			{
				foreach (XmlElement path in document.SelectNodes("/AddIn/Path"))
				{
					List<Func<object>> items;
					if (!paths.TryGetValue(path.GetAttribute("name"), out items))
						paths[path.GetAttribute("name")] = items = new List<Func<object>>();
					foreach (XmlElement entry in path.SelectNodes("Class"))
					{
						string className = entry.GetAttribute("class");
						Type type = assemblies.ConvertAll(a => a.GetType(className)).Find(t => t != null);
						if (type == null)
							throw new TypeLoadException("Class " + className + " of " + addInFile + " not found.");
						items.Add(() => Activator.CreateInstance(type));
					}
				}
			}
		}

		/// <summary>Creates one new instance of every class registered under the path; none for an unknown path.</summary>
		public static List<T> BuildItems<T>(string path, object caller)
		{
			var result = new List<T>();
			lock (paths)
			{
				List<Func<object>> items;
				if (paths.TryGetValue(path, out items))
					foreach (Func<object> create in items)
						result.Add((T)create());
			}
			return result;
		}
	}
}

namespace ICSharpCode.Core
{
	/// <summary>Resource strings by key; this stand-in holds none, so a key is its own text.</summary>
	public static class ResourceService
	{
		public static string GetString(string key) => key;
	}
}
