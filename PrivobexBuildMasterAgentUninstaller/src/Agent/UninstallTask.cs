/*
 * Removes an agent installation in a fixed order. It reads the install root from the registry and
 * the temp and extensions paths from the root's config file. It then runs the agent executable
 * with "Uninstall", deletes the web site and app pool, and deletes the directories and registry
 * keys. Last, it starts an extracted helper process. A failure while reading the registry or the
 * config returns before anything is changed. Every later step swallows its own failures, so the
 * remaining steps still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Xml.Linq;

namespace Privobex.BuildMaster.Uninstaller.Agent
{
    internal static class UninstallAgentTask
    {
        /// <summary>
        /// The silent path deletes both optional directories.
        /// </summary>
        public static void Uninstall()
        {
            Uninstall(new UninstallOptions { DeleteTempDirectory = true, DeleteExtensions = true });
        }

        public static void Uninstall(UninstallOptions options)
        {
            string rootPath;
            try
            {
                // If the key is absent, OpenSubKey returns null and GetValue throws; the catch
                // below then ends the uninstall with nothing removed.
                GetRegistryInfo(out rootPath);
            }
            catch
            {
                return;
            }

            string tempPath, extensionsPath;
            try
            {
                // First throws when either setting is missing, which aborts the whole uninstall.
                GetConfigInfo(rootPath, out tempPath, out extensionsPath);
            }
            catch
            {
                return;
            }

            // Runs while the root directory still exists, since the executable lives there.
            RunProcess(Path.Combine(rootPath, "bmtcpagent.exe"), "Uninstall");

            try 
            { 
                IIS.Current.DeleteWebSite("BuildMasterAgent"); 
            } 
            catch 
            { 
            }
            
            try 
            { 
                IIS.Current.DeleteAppPool("BuildMasterAgentAppPool"); 
            } 
            catch 
            { 
            }

            DeleteDirectory(rootPath);

            // A setting that has no value attribute casts to null, which this check skips.
            if (options.DeleteTempDirectory)
                if (!string.IsNullOrWhiteSpace(tempPath))
                    DeleteDirectory(tempPath);

            if (options.DeleteExtensions)
                if (!string.IsNullOrWhiteSpace(extensionsPath))
                    DeleteDirectory(extensionsPath);

            // Passing false means a key that is already gone raises no error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Privobex\BuildMasterAgent", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BuildMasterAgent", false);

            FinishUninstall();
        }

        private static void GetRegistryInfo(out string rootPath)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Privobex\BuildMasterAgent"))
            {
                rootPath = (string)key.GetValue("RootPath");
            }
        }

        private static void GetConfigInfo(string rootPath, out string tempPath, out string extensionsPath)
        {
            // App_appSettings.config wins when both files exist. If neither exists, Load throws
            // and the caller aborts.
            string path = Path.Combine(rootPath, "App_appSettings.config");
            if (!File.Exists(path))
                path = Path.Combine(rootPath, "Web_appSettings.config");

            var config = XDocument.Load(path);

            tempPath = config.Element("appSettings").Elements("add").Where(s => (string)s.Attribute("key") == "Core.BaseWorkingDirectory").Select(s => (string)s.Attribute("value")).First();
            extensionsPath = config.Element("appSettings").Elements("add").Where(s => (string)s.Attribute("key") == "Agent.AgentExtensionsPath").Select(s => (string)s.Attribute("value")).First();
        }

        private static void RunProcess(string fileName, string arguments)
        {
            try
            {
                var process = System.Diagnostics.Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                );

                // Blocks until the process exits. A failure to start is ignored.
                process.WaitForExit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Best-effort removal that never throws once the directory exists.
        /// </summary>
        private static void DeleteDirectory(string path)
        {
            if (!Directory.Exists(path))
                return;

            try
            {
                Directory.Delete(path, true);
            }
            catch
            {
                // The fallback deletes files one by one. The directory at path itself is left in
                // place on this branch.
                foreach (string f in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        try
                        {
                            // A read-only file raises UnauthorizedAccessException on delete.
                            // Clearing its attributes allows a second try.
                            File.SetAttributes(f, FileAttributes.Normal);
                            File.Delete(f);
                        }
                        catch
                        {
                        }
                    }
                    catch
                    {
                    }
                }

                // Files go first so the directories are emptier. The list includes nested
                // directories, so a child already removed with its parent throws, and that error
                // is ignored.
                foreach (string d in Directory.GetDirectories(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        Directory.Delete(d, true);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private static void FinishUninstall()
        {
            try
            {
                var finishUninstallPath = Path.Combine(Path.GetTempPath(), "FinishBmUninstall.exe");

                // File.Create overwrites any earlier copy in the temp folder.
                using (var stream = typeof(UninstallAgentTask).Assembly.GetManifestResourceStream("Privobex.BuildMaster.Uninstaller.Agent.FinishUninstall.exe"))
                using (var file = File.Create(finishUninstallPath)) 
                    stream.CopyTo(file);

                // Passes the current process id, the quoted path of this assembly and its quoted
                // directory. The helper is started without being waited on.
                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = finishUninstallPath,
                        Arguments = string.Format(
                            "{0} \"{1}\" \"{2}\"",
                            Process.GetCurrentProcess().Id,
                            typeof(UninstallAgentTask).Assembly.Location,
                            Path.GetDirectoryName(typeof(UninstallAgentTask).Assembly.Location)
                        ),
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                );
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Choices taken from the window's check boxes, or both true on the silent path.
    /// </summary>
    internal sealed class UninstallOptions
    {
        public bool DeleteTempDirectory { get; set; }
        public bool DeleteExtensions { get; set; }
    }
}
