/*
 * Removes a BuildMaster installation. It reads the install paths from the registry, the temp paths
 * and database connection string from the service and web config files, and, if the options ask
 * for them, the artifact and extension paths from the database. Any failure while reading the
 * registry or config data ends the run before anything is removed. Later steps swallow their own
 * errors so the removal goes on. The service executable uninstalls the service and web parts, and
 * then the IIS site, app pool, directories, database, registry keys and Start Menu entries are
 * removed in turn, with FinishUninstall last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Data.SqlClient;
using System.Xml.Linq;

namespace Privobex.BuildMaster.Uninstaller
{
    internal static class UninstallBuildMasterTask
    {
        /// <summary>
        /// This is the silent default: temp directories and extensions are deleted, while artifacts
        /// and the database are kept because those flags stay false.
        /// </summary>
        public static void Uninstall()
        {
            Uninstall(
                new UninstallOptions
                {
                    DeleteTempDirectories = true,
                    DeleteExtensions = true
                }
            );
        }

        /// <summary>
        /// All lookups happen before anything is deleted, because the config files and connection
        /// string come from the service and web directories that are removed further down.
        /// </summary>
        public static void Uninstall(UninstallOptions options)
        {
            string servicePath;
            string webPath;
            try
            {
                GetRegistryInfo(out servicePath, out webPath);
            }
            catch { return; }

            string serviceTempPath;
            string connString;
            try
            {
                GetServiceInfo(servicePath, out serviceTempPath, out connString);
            }
            catch { return; }

            string webTempPath;
            try
            {
                GetWebInfo(webPath, out webTempPath);
            }
            catch { return; }

            string artifactPath = null;
            string extensionsPath = null;

            // Both paths share one connection. Any failure leaves them null, and the
            // IsNullOrWhiteSpace checks below then skip those deletions.
            if (options.DeleteArtifacts || options.DeleteExtensions)
            {
                try
                {
                    using (var conn = new SqlConnection(connString))
                    {
                        conn.Open();

                        using (var comm = new SqlCommand("SELECT [Value_Text] FROM [Configuration] WHERE [Scope_Name] = 'CoreEx' AND [Key_Name] = 'ArtifactsBasePath'", conn))
                        {
                            // The as cast gives null when no row matches or the value is DBNull.
                            artifactPath = comm.ExecuteScalar() as string;
                        }

                        using (var comm = new SqlCommand("SELECT [Value_Text] FROM [Configuration] WHERE [Scope_Name] = 'CoreEx' AND [Key_Name] = 'ExtensionsPath'", conn))
                        {
                            extensionsPath = comm.ExecuteScalar() as string;
                        }
                    }
                }
                catch
                {
                    
                }
            }
            
            // Each call waits for bmservice.exe to exit. A missing executable or a failed start is
            // ignored inside RunProcess.
            RunProcess(Path.Combine(servicePath, "bmservice.exe"), "Uninstall");
            RunProcess(Path.Combine(servicePath, "bmservice.exe"), "UninstallWeb");

            try
            {
                IIS.Current.DeleteWebSite("BuildMaster");
            }
            catch { }

            try
            {
                IIS.Current.DeleteAppPool("BuildMasterAppPool");
            }
            catch { }

            DeleteDirectory(webPath);
            DeleteDirectory(servicePath);
            if (options.DeleteTempDirectories)
            {
                if (!string.IsNullOrWhiteSpace(webTempPath))
                    DeleteDirectory(webTempPath);

                if (!string.IsNullOrWhiteSpace(serviceTempPath))
                    DeleteDirectory(serviceTempPath);
            }

            if (options.DeleteExtensions && !string.IsNullOrWhiteSpace(extensionsPath))
                DeleteDirectory(extensionsPath);

            if (options.DeleteArtifacts && !string.IsNullOrWhiteSpace(artifactPath))
                DeleteDirectory(artifactPath);

            if (options.DeleteDatabase && !string.IsNullOrWhiteSpace(connString))
            {
                try
                {
                    var builder = new SqlConnectionStringBuilder(connString);

                    var initialCatalog = builder.InitialCatalog;

                    if (!string.IsNullOrWhiteSpace(initialCatalog))
                    {
                        // The catalog is cleared so the connection opens on the server default
                        // rather than on the database being dropped, which SQL Server refuses
                        // while it is in use by this connection.
                        builder.InitialCatalog = string.Empty;

                        using (var conn = new SqlConnection(builder.ToString()))
                        {
                            conn.Open();

                            // Doubling ] escapes the name inside the brackets, so a]b becomes
                            // [a]]b].
                            using (var comm = new SqlCommand(string.Format("DROP DATABASE [{0}]", initialCatalog.Replace("]", "]]")), conn))
                            {
                                comm.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch { }
            }

            // The false argument keeps a missing key from throwing.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Privobex\BuildMaster", false);
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BuildMaster", false);
            DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"Privobex\BuildMaster"));

            try
            {
                // This non-recursive delete removes the Privobex Start Menu folder only if it is
                // empty, and the error when other entries remain is ignored.
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), @"Privobex"));
            }
            catch { }

            FinishUninstall();
        }

        private static void GetRegistryInfo(out string servicePath, out string webPath)
        {
            // OpenSubKey returns null when the key is absent, so the GetValue call throws and the
            // caller's catch stops the uninstall.
            using (RegistryKey rootKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Privobex\BuildMaster"))
            {
                servicePath = (string)rootKey.GetValue("ServicePath");
                webPath = (string)rootKey.GetValue("WebPath");
            }
        }

        private static void GetServiceInfo(string servicePath, out string serviceTempPath, out string connectionString)
        {
            var doc = XDocument.Load(Path.Combine(servicePath, "App_appSettings.config"));
            // First throws when no add element has the key, which makes Uninstall return before
            // removing anything.
            serviceTempPath = doc.Element("appSettings").Elements("add").Where(s => (string)s.Attribute("key") == "Core.BaseWorkingDirectory").Select(s => (string)s.Attribute("value")).First();
            connectionString = doc.Element("appSettings").Elements("add").Where(s => (string)s.Attribute("key") == "Core.DbConnectionString").Select(s => (string)s.Attribute("value")).First();
        }

        private static void GetWebInfo(string webPath, out string webTempPath)
        {
            var doc = XDocument.Load(Path.Combine(webPath, "Web_appSettings.config"));
            webTempPath = doc.Element("appSettings").Elements("add").Where(s => (string)s.Attribute("key") == "Core.BaseWorkingDirectory").Select(s => (string)s.Attribute("value")).First();
        }

        private static void RunProcess(string fileName, string arguments)
        {
            try
            {
                var p = Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = fileName,
                        Arguments = arguments,
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                );
                p.WaitForExit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// A recursive delete is tried first. If it fails, files are deleted one by one, then
        /// subdirectories, while the root folder itself is left in place. A missing path returns at
        /// once.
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
                foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(file);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        try
                        {
                            // Clearing attributes to Normal drops a read-only flag, which can be
                            // the cause of the access error, before one more attempt.
                            File.SetAttributes(file, FileAttributes.Normal);
                            File.Delete(file);
                        }
                        catch { }
                    }
                    catch { }
                }

                foreach (string dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        Directory.Delete(dir, true);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Copies the embedded FinishUninstall.exe into the temp folder and starts it without
        /// waiting. It passes this process id, then this assembly's path and its directory in
        /// quotes. Every error is ignored.
        /// </summary>
        private static void FinishUninstall()
        {
            try
            {
                var finishFilePath = Path.Combine(Path.GetTempPath(), "FinishBmUninstall.exe");
                using (var stream = typeof(UninstallBuildMasterTask).Assembly.GetManifestResourceStream(@"Privobex.BuildMaster.Uninstaller.FinishUninstall.exe"))
                using (var file = File.Create(finishFilePath))
                {
                    stream.CopyTo(file);
                }

                Process.Start(
                    new ProcessStartInfo
                    {
                        FileName = finishFilePath,
                        Arguments = string.Format("{0} \"{1}\" \"{2}\"", Process.GetCurrentProcess().Id, typeof(UninstallBuildMasterTask).Assembly.Location, Path.GetDirectoryName(typeof(UninstallBuildMasterTask).Assembly.Location)),
                        CreateNoWindow = true,
                        UseShellExecute = false
                    }
                );
            }
            catch { }
        }
    }

    /// <summary>
    /// Chooses the optional data that Uninstall removes. Every flag is false unless it is set.
    /// </summary>
    internal sealed class UninstallOptions
    {
        public bool DeleteTempDirectories { get; set; }
        public bool DeleteExtensions { get; set; }
        public bool DeleteArtifacts { get; set; }
        public bool DeleteDatabase { get; set; }
    }
}
