/*
 * Runs the BuildMaster server and agent uninstallers end to end. With no argument, Main makes a
 * fresh temp tree and restarts itself under mono once per test. For each child it points TMPDIR,
 * the Mono registry path and the ServerManager config file into that test's folder. A test passes
 * only if the child exits 0 and the copied uninstaller's app folder then disappears. In the child,
 * Server or Agent builds fake install folders and appSettings files, registers the product and its
 * IIS site through the uninstaller's own IIS type, invokes the uninstall task by reflection and
 * checks what was removed; a failed Check throws, and Run turns the exception into exit code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Web.Administration;
using Microsoft.Win32;

namespace Privobex.BuildMaster.Uninstaller.Tests
{
    // Run under Mono. Each test runs in a process of its own, in a temp folder with its own registry, IIS file and temp path,
    // on a copy of the uninstaller, so that FinishUninstall deletes that copy and not the build output.
    internal static class Program
    {
        public static int Main(string[] args)
        {
            // One argument means this is a child process; any value other than "Server" runs
            // Agent.
            if (args.Length == 1)
                return Run(args[0] == "Server" ? (Action)Server : Agent);

            // The GUID gives each run its own tree, so runs cannot share folders, registry or IIS
            // files.
            var tests = Path.Combine(Path.GetTempPath(), "Uninstaller.Tests." + Guid.NewGuid().ToString("N"));
            int failed = 0;
            foreach (var name in new[] { "Server", "Agent" })
            {
                var root = Path.Combine(tests, name);
                Directory.CreateDirectory(root);
                // The assembly path is quoted in case it holds spaces, and UseShellExecute must be
                // false for EnvironmentVariables to apply.
                var info = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", typeof(Program).Assembly.Location, name)) { UseShellExecute = false, WorkingDirectory = root };
                info.EnvironmentVariables["TMPDIR"] = root;
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(root, "registry");
                info.EnvironmentVariables[ServerManager.ConfigVariable] = Path.Combine(root, "iis.xml");
                using (var process = Process.Start(info))
                {
                    process.WaitForExit();
                    // Exit code 0 means every Check in the child passed; Deleted then waits for
                    // the app folder that Load created under this root.
                    var passed = process.ExitCode == 0 && Deleted(Path.Combine(root, "app"));
                    if (!passed)
                        failed++;
                    Console.WriteLine("{0}: {1}", name, passed ? "passed" : "FAILED");
                }
            }

            Directory.Delete(tests, true);
            // The 2 matches the two names in the loop above.
            Console.WriteLine("{0} passed, {1} failed", 2 - failed, failed);
            return failed == 0 ? 0 : 1;
        }

        // The window with every option checked; no SQL Server runs here, so the database steps fail and are caught.
        private static void Server()
        {
            var service = Folder("service");
            var web = Folder("web");
            var serviceTemp = Folder("serviceTemp");
            var webTemp = Folder("webTemp");
            // The connection string targets port 1 on the loopback address with a one second
            // timeout, so the database attempt fails quickly.
            Settings(service, "App_appSettings.config", "Core.BaseWorkingDirectory", serviceTemp, "Core.DbConnectionString", "Data Source=127.0.0.1,1;Initial Catalog=BuildMaster;Connect Timeout=1");
            Settings(web, "Web_appSettings.config", "Core.BaseWorkingDirectory", webTemp);
            var uninstaller = Load("PrivobexBuildMasterUninstaller");
            // values[1], here the service folder, becomes the IIS site's physical path in Install.
            Install(uninstaller, "BuildMaster", "ServicePath", service, "WebPath", web);

            // Each name is a bool property set to true on the task's options object; options not
            // named keep their default.
            Uninstall(uninstaller, "UninstallBuildMasterTask", "DeleteTempDirectories", "DeleteExtensions", "DeleteArtifacts", "DeleteDatabase");

            Check(!Directory.Exists(service) && !Directory.Exists(web), "install folders deleted");
            Check(!Directory.Exists(serviceTemp) && !Directory.Exists(webTemp), "temp folders deleted");
            CheckRemoved("BuildMaster");
        }

        // The silent uninstall's options less extensions, with the configured temp folder missing.
        private static void Agent()
        {
            var root = Folder("agent");
            var extensions = Folder("extensions");
            // Only DeleteTempDirectory is set below, so the extensions folder named in
            // Agent.AgentExtensionsPath, outside root, must survive.
            Settings(root, "Web_appSettings.config", "Core.BaseWorkingDirectory", Path.GetFullPath("temp"), "Agent.AgentExtensionsPath", extensions);
            var uninstaller = Load("PrivobexBuildMasterAgentUninstaller");
            Install(uninstaller, "BuildMasterAgent", "RootPath", root);

            Uninstall(uninstaller, "Agent.UninstallAgentTask", "DeleteTempDirectory");

            Check(!Directory.Exists(root), "install folder deleted");
            Check(Directory.Exists(extensions), "extensions folder kept");
            CheckRemoved("BuildMasterAgent");
        }

        /// <summary>
        /// MethodInfo.Invoke wraps errors thrown by uninstaller code in TargetInvocationException,
        /// so the inner exception is printed when there is one.
        /// </summary>
        private static int Run(Action test)
        {
            try
            {
                test();
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.InnerException ?? ex);
                return 1;
            }
        }

        // FinishUninstall deletes the uninstaller's copy once the test's process has ended.
        private static bool Deleted(string path)
        {
            // Polls up to 100 times at 100 ms, about ten seconds in all, before reporting the
            // folder as still present.
            for (int i = 0; i < 100 && Directory.Exists(path); i++)
                Thread.Sleep(100);

            return !Directory.Exists(path);
        }

        private static string Folder(string name)
        {
            var path = Path.GetFullPath(name);
            // A nested subfolder holding a file means every deletion check only passes if removal
            // is recursive.
            Directory.CreateDirectory(Path.Combine(path, "sub"));
            File.WriteAllText(Path.Combine(path, "sub", "file.txt"), name);
            return path;
        }

        private static void Settings(string folder, string file, params string[] values)
        {
            // Values are read as key and value pairs, so four values give two add elements; a
            // trailing odd value is dropped because the range is values.Length / 2.
            new XElement("appSettings", Enumerable.Range(0, values.Length / 2).Select(i => new XElement("add", new XAttribute("key", values[2 * i]), new XAttribute("value", values[2 * i + 1]))))
                .Save(Path.Combine(folder, file));
        }

        // The uninstaller's own IIS code makes the pool and site twice, as a rerun of the install does, then sets the pool back to classic.
        private static void Install(Assembly uninstaller, string product, params string[] values)
        {
            // The pairs are stored as string values under the product key, which CheckRemoved
            // later expects to be gone.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Privobex\" + product))
            {
                for (int i = 0; i < values.Length; i += 2)
                    key.SetValue(values[i], values[i + 1]);
            }

            // An empty uninstall-entry key, created only so its removal can be checked.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product).Close();

            // The type is found by reflection with throwOnError set, so a missing type fails at
            // once; Current is static, hence GetValue(null).
            var iis = uninstaller.GetType("Privobex.BuildMaster.Uninstaller.IIS", true).GetProperty("Current").GetValue(null);
            for (int i = 0; i < 2; i++)
            {
                iis.GetType().GetMethod("CreateAppPool").Invoke(iis, new object[] { product + "AppPool", "LocalSystem", null });
                // The site listens on port 80 with host name "host", which gives the binding
                // "*:80:host" checked below.
                iis.GetType().GetMethod("CreateWebSite").Invoke(iis, new object[] { product, values[1], product + "AppPool", 80, "host" });
            }

            using (var manager = new ServerManager())
            {
                // Forcing the pool to Integrated lets UpdateWebSiteConfiguration prove it switches
                // the pool back, and the unrelated site "Other" on port 81 must survive the
                // uninstall.
                manager.ApplicationPools[product + "AppPool"].ManagedPipelineMode = ManagedPipelineMode.Integrated;
                manager.Sites.Add("Other", "http", "*:81:", Path.GetTempPath());
                manager.CommitChanges();
            }

            iis.GetType().GetMethod("UpdateWebSiteConfiguration").Invoke(iis, new object[] { product });
            using (var manager = new ServerManager())
            {
                // Single also proves that the repeated create left exactly one pool, and the
                // single binding proves the site was not bound twice.
                Check(manager.ApplicationPools.Single().ManagedPipelineMode == ManagedPipelineMode.Classic, "pool set to classic");
                Check(manager.Sites[0].Bindings.Single().BindingInformation == "*:80:host", "site bound to its host name");
            }
        }

        private static Assembly Load(string assemblyName)
        {
            var bin = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            // "app" resolves against the child's working directory, the test root that Main later
            // checks with Deleted.
            var app = Directory.CreateDirectory("app").FullName;
            File.Copy(Path.Combine(bin, assemblyName + ".exe"), Path.Combine(app, assemblyName + ".exe"));
            return Assembly.LoadFrom(Path.Combine(app, assemblyName + ".exe"));
        }

        private static void Uninstall(Assembly uninstaller, string taskName, params string[] options)
        {
            var task = uninstaller.GetType("Privobex.BuildMaster.Uninstaller." + taskName, true);
            // Single throws unless exactly one public Uninstall method takes one parameter; it is
            // invoked with a null target, so it must be static.
            var uninstall = task.GetMethods().Single(m => m.Name == "Uninstall" && m.GetParameters().Length == 1);
            // The options type needs a public parameterless constructor.
            var values = Activator.CreateInstance(uninstall.GetParameters()[0].ParameterType);
            foreach (var option in options)
                values.GetType().GetProperty(option).SetValue(values, true);

            uninstall.Invoke(null, new[] { values });
        }

        private static void CheckRemoved(string product)
        {
            Check(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Privobex\" + product) == null, "product key deleted");
            Check(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + product) == null, "uninstall key deleted");
            using (var manager = new ServerManager())
            {
                // Only "Other" may remain, and it must be the only site in the list.
                Check(manager.Sites.Select(s => s.Name).SequenceEqual(new[] { "Other" }), "site deleted");
                Check(!manager.ApplicationPools.Any(), "pool deleted");
            }
        }

        /// <summary>
        /// A failure message reads "not " plus the description, for example "not pool deleted".
        /// </summary>
        private static void Check(bool condition, string what)
        {
            if (!condition)
                throw new Exception("not " + what);
        }
    }
}
