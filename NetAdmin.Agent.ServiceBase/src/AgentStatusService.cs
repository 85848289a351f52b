/*
 * Reports agent liveness, reads version values from versions.xml in the def folder beside the
 * running assembly, and installs model-support updates sent as zip bytes. An update runs in a
 * fixed order: the archive is written under the updates directory, extracted into a minute-stamped
 * staging directory, its shared\def tree is copied over the model-support directory, and then the
 * staged modelsupport version is written into the installed versions.xml. Each step returns false
 * to stop the sequence, and the staging directory is deleted only after every step has succeeded.
 */
namespace NetAdmin.Agent.ServiceBase
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.ServiceModel;
    using System.Xml;
    using Ionic.Zip;
    using log4net;

    /// <summary>
    /// Summary description for AgentStatusService.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    public class AgentStatusService : IAgentStatusService
    {
        /// <summary>
        /// Static, so it is shared by every per-call instance; the service keeps no other state
        /// between calls.
        /// </summary>
        internal static ILog log = LogManager.GetLogger("agent.log");

        /// <summary>
        /// Returns true unconditionally, so any call that reaches the service works as a liveness
        /// check.
        /// </summary>
        public bool agent_alive()
        {
            return true;
        }

        public int get_model_support_revision()
        {
            // Stays -1 when no modelsupport element carries a version attribute.
            int revision = -1;

            XmlTextReader textReader = new XmlTextReader(getModelSupportDirectory() + "\\versions.xml");
            // With no resolver, external resources that the XML refers to are not fetched.
            textReader.XmlResolver = null;
            try
            {
                // Every modelsupport element and all of its attributes are scanned, so if several
                // carry a version, the last one read wins; a non-numeric value makes int.Parse
                // throw out of the method after the finally block closes the reader.
                while (textReader.Read())
                {
                    if ((textReader.NodeType == XmlNodeType.Element) && (textReader.Name.Equals("modelsupport")))
                    {
                        while (textReader.MoveToNextAttribute())
                        {
                            if (textReader.Name.Equals("version"))
                            {
                                revision = int.Parse(textReader.Value);
                            }
                        }
                    }
                }
            }
            finally
            {
                textReader.Close();
            }

            return revision;
        }

        public string get_agent_version()
        {
            // Stays empty when no agent element carries a version attribute; the value is returned
            // as text, without parsing.
            string version = string.Empty;

            XmlTextReader textReader = new XmlTextReader(getModelSupportDirectory() + "versions.xml");
            textReader.XmlResolver = null;
            try
            {
                while (textReader.Read())
                {
                    if ((textReader.NodeType == XmlNodeType.Element) && (textReader.Name.Equals("agent")))
                    {
                        while (textReader.MoveToNextAttribute())
                        {
                            if (textReader.Name.Equals("version"))
                            {
                                version = textReader.Value;
                            }
                        }
                    }
                }
            }
            finally
            {
                textReader.Close();
            }

            return version;
        }

        public bool update_model_support(byte[] updateArchive)
        {
            string updateFileName = createUpdateFileName();
            // Created before the archive is written, because FileStream does not create missing
            // folders; CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(getUpdatesDirectory());
            // False only for a null argument, in which case no archive file is written.
            if (updateArchive is byte[])
            {
                using (Stream fileStream = new FileStream(updateFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    fileStream.Write(updateArchive, 0, updateArchive.Length);
                    fileStream.Close();
                }
            }

            // Uses the same minute stamp as the archive name, so staging folders from updates in
            // different minutes do not mix.
            string tempDirectory = getTempDirectoryName();
            if (!stageUpdateFiles(updateFileName, tempDirectory))
            {
                return false;
            }

            string modelSupportDirectory = getModelSupportDirectory();
            // Only the shared\def subtree of the archive is installed; of the other staged files,
            // only versions.xml is read, and only for its version value.
            if (!copyUpdatedFiles(tempDirectory + @"\shared\def\", modelSupportDirectory))
            {
                return false;
            }

            if (!UpdateModelSupportVersion(tempDirectory + @"\versions.xml", modelSupportDirectory + "versions.xml"))
            {
                return false;
            }
            // Reached only when all three steps succeed; an early return leaves the staging
            // directory on disk, and the archive file is kept in both cases.
            Directory.Delete(tempDirectory, true);

            return true;
        }

        /// <summary>
        /// Checks each entry before extracting it and overwrites existing files. The first entry
        /// that would land outside the staging directory aborts the whole stage, although the
        /// entries before it have already been extracted.
        /// </summary>
        private bool stageUpdateFiles(string updateFileName, string stagingDirectory)
        {
            Directory.CreateDirectory(stagingDirectory);

            using (ZipFile zip = ZipFile.Read(updateFileName))
            {
                foreach (ZipEntry e in zip)
                {
                    if (!isInsideDirectory(stagingDirectory, e.FileName))
                    {
                        log.Error("Archive entry points outside the staging directory: " + e.FileName);
                        return false;
                    }
                    e.Extract(stagingDirectory, ExtractExistingFileAction.OverwriteSilently);
                }
            }

            return true;
        }

        private static bool isInsideDirectory(string baseDirectory, string entryName)
        {
            // Trailing separators are trimmed so that the prefix test below adds exactly one
            // separator back.
            string basePath = Path.GetFullPath(baseDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string targetPath = Path.GetFullPath(Path.Combine(basePath, entryName.Replace('/', Path.DirectorySeparatorChar)));
            return targetPath.Equals(basePath, StringComparison.OrdinalIgnoreCase)
                || targetPath.StartsWith(basePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks the source tree recursively and overwrites destination files of the same name.
        /// Both folders must already exist, and any failure in a subfolder stops the whole copy
        /// with false.
        /// </summary>
        private bool copyUpdatedFiles(string fromDir, string toDir)
        {
            if (!Directory.Exists(fromDir))
            {
                log.Error("Source directory does not exist: " + fromDir);
                return false;
            }
            if (!Directory.Exists(toDir))
            {
                log.Error("Destination directory does not exist: " + toDir);
                return false;
            }

            string[] fileEntries = Directory.GetFileSystemEntries(fromDir);
            foreach (string fileName in fileEntries)
            {
                if (Directory.Exists(fileName))
                {
                    string toSubDir = toDir + "\\" + Path.GetFileName(fileName);
                    // Created before the recursive call, so that call's destination existence
                    // check passes.
                    Directory.CreateDirectory(toSubDir);
                    if (!copyUpdatedFiles(fileName, toSubDir))
                    {
                        return false;
                    }
                }
                else
                {
                    File.Copy(fileName, toDir + "\\" + Path.GetFileName(fileName), true);
                }
            }

            return true;
        }

        private string getUpdatesDirectory()
        {
            // The updates folder sits two levels above the assembly's folder.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "..\\..\\updates\\");
        }

        private string createUpdateFileName()
        {
            return Path.Combine(getUpdatesDirectory(), "model-support-update-" + getDateString() + ".zip");
        }

        private string getModelSupportDirectory()
        {
            // The trailing separator lets callers append "versions.xml" directly.
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), @"def\");
        }

        private string getTempDirectoryName()
        {
            return getUpdatesDirectory() + getDateString();
        }

        /// <summary>
        /// Month-day-year-hour-minute with no zero padding, so two calls within the same minute
        /// give the same string and thus the same archive path and staging folder.
        /// </summary>
        private string getDateString()
        {
            DateTime dateTime = DateTime.Now;
            return dateTime.Month + "-" + dateTime.Day + "-" + dateTime.Year + "-" + dateTime.Hour + "-" + dateTime.Minute;
        }

        /// <summary>
        /// Copies only the version attribute of versions/modelsupport from the staged file into the
        /// installed one and leaves the rest of the target document as it is.
        /// </summary>
        private bool UpdateModelSupportVersion(String sourceFile, String targetFile)
        {
            try
            {
                XmlDocument sourceDocument = new XmlDocument();
                sourceDocument.XmlResolver = null;
                sourceDocument.Load(sourceFile);
                XmlNode sourceNode = sourceDocument.SelectSingleNode("versions/modelsupport");
                // A missing modelsupport node in either file counts as nothing to update and
                // returns true.
                if (sourceNode == null || sourceNode.Attributes == null)
                    return true;

                // If the node has no version attribute, the indexer yields null and the
                // NullReferenceException lands in the catch, which returns false; load and save
                // errors end the same way.
                var sourceVersion = sourceNode.Attributes["version"].Value;

                XmlDocument destDocument = new XmlDocument();
                destDocument.XmlResolver = null;
                destDocument.Load(targetFile);
                XmlNode destNode = destDocument.SelectSingleNode("versions/modelsupport");
                if (destNode == null || destNode.Attributes == null)
                    return true;

                destNode.Attributes["version"].Value = sourceVersion;

                destDocument.Save(targetFile);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }// AgentStatusService
}
