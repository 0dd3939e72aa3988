using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using Microsoft.Web.Administration;
using System.Xml.Linq;
using System.Security.Principal;

namespace Privobex.BuildMaster.Uninstaller
{
    public abstract class IIS
    {
        /// <summary>
        /// Set once by the static constructor and never replaced, so every caller in the process
        /// shares the same back end.
        /// </summary>
        private static IIS current;

        /// <summary>
        /// Constructing IIS7 opens a ServerManager; if that throws for any reason, the
        /// metabase-based IIS6 back end is used instead.
        /// </summary>
        static IIS()
        {
            try
            {
                current = new IIS7();
            }
            catch
            {
                current = new IIS6();
            }
        }

        public static IIS Current { get { return current; } }

        public abstract void CreateAppPool(string name, string user, string password);
        public abstract void DeleteAppPool(string name);
        public abstract void CreateWebSite(string name, string path, string appPool, int port, string hostName);
        public abstract void DeleteWebSite(string name);
        public abstract void UpdateWebSiteConfiguration(string name);
        /// <summary>
        /// Both back ends return null when no site has a binding on the port.
        /// </summary>
        public abstract string GetConflictingSite(int port);

        /// <summary>
        /// Reads the port from a binding string of the form address:port:host. For example ":80:"
        /// splits into "", "80", "" and yields 80, and "*:8080:build" yields 8080. Fewer than three
        /// parts or a non-numeric second part yields null, which never equals an int port in the
        /// callers' comparisons.
        /// </summary>
        protected int? ExtractPort(string bindingInfo)
        {
            var split = bindingInfo.Split(new[] { ':' });
            int port;
            if ( split.Length >= 3 && int.TryParse(split[1], out port))
                return port;
            return null;
        }

        protected void AddUserToGroup(string userName)
        {
            if (!userName.Contains("\\"))
                userName = Environment.MachineName + "\\" + userName;

            var machine = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
            var userPath = "WinNT://" + userName.Replace('\\', '/') + ",user";

            // Each group is handled in its own try block so that a missing group or a failed add
            // for one still lets the other be tried. Every error is swallowed, so this method does
            // not report whether either add succeeded.
            DirectoryEntry iis_wpg = null;
            try
            {
                iis_wpg = machine.Children.Find("IIS_WPG", "group");
                if (iis_wpg != null)
                    iis_wpg.Invoke("Add", userPath);
            }
            catch
            {
            }

            DirectoryEntry iis_iusrs = null;
            try
            {
                iis_iusrs = machine.Children.Find("IIS_IUSRS", "group");
                if (iis_iusrs != null)
                    iis_iusrs.Invoke("Add", userPath);
            }
            catch
            {
                // IIS 5.1 and IIS 6.0 do not have this group. Therefore, the user will
                // get an exception here when installing to an IIS 5.1 and IIS 6.0 
                // web server, and we ignore it.
            }

            // The group entries are disposed only after both attempts; one left null because its
            // lookup threw is skipped.
            if (iis_wpg != null)
                iis_wpg.Dispose();
            if (iis_iusrs != null)
                iis_iusrs.Dispose();
            machine.Dispose();
        }
    }

    internal sealed class IIS6 : IIS
    {
        public IIS6()
        {
        }

        public override void CreateAppPool(string name, string user, string password)
        {
            using (var appPools = new DirectoryEntry("IIS://localhost/w3svc/AppPools"))
            {
                // Reuses an existing pool of the same name, so calling this again updates the
                // identity instead of failing.
                var appPool = FindEntry(appPools.Children, d => d.Name == name);
                if (appPool == null)
                    appPool = appPools.Children.Add(name, "IIsApplicationPool");

                // GetIdentityType maps the three built-in account names to 0, 2 and 1 and any
                // other name to 3. Only that last case stores the user name and password and adds
                // the account to the worker groups.
                int identityType = GetIdentityType(user);

                appPool.InvokeSet("AppPoolIdentityType", identityType);
                if (identityType == 3)
                {
                    appPool.InvokeSet("WAMUserName", user);
                    appPool.InvokeSet("WAMUserPass", password);
                    this.AddUserToGroup(user);
                }

                // Nothing is written to the metabase until this commit; on a reused pool it
                // overwrites the identity settings.
                appPool.CommitChanges();
            }
        }

        /// <summary>
        /// Finds or creates the site and points it at the pool with fixed authentication, default
        /// document, access flags and a wildcard script map, then starts it and registers ASP.NET
        /// on its root. A new site gets its binding and path from CreateNewSite. An existing site
        /// keeps its binding, and only its Root path is rewritten.
        /// </summary>
        public override void CreateWebSite(string name, string path, string appPool, int port, string hostName)
        {
            bool isNewSite = false;
            string siteId;

            using (var sites = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                //Find an existing site with a matching comment and use it (can only have one site for each app here)
                var site = FindEntry(sites.Children, d => object.Equals(GetProperty(d, "ServerComment"), name));
                if (site == null)
                {
                    // With port 8080 and an empty host name the binding is ":8080:", the
                    // address:port:host form that ExtractPort reads.
                    var serverBinding = string.Format(":{0}:{1}", port, hostName);
                    // CreateNewSite returns the new site's numeric identifier, which names its
                    // metabase node for the steps below.
                    siteId = sites.Invoke("CreateNewSite", name, new object[] { serverBinding }, path).ToString();
                    isNewSite = true;
                }
                else
                {
                    // For an existing site the directory entry's name is that same identifier.
                    siteId = site.Name;
                }
            }
            //Get default ScriptMap value
            using (var siteRoot = new DirectoryEntry("IIS://localhost/w3svc/" + siteId))
            {
                // The .aspx script map entry is reused to build a wildcard one: ".aspx" is five
                // characters, so ".aspx,<dll>,1" becomes "*,<dll>,1". If no .aspx entry exists, no
                // wildcard entry is added anywhere below.
                var scriptMap = FindPropertyValue(siteRoot.Properties["ScriptMaps"], ".aspx");
                if (scriptMap != null)
                    scriptMap = "*" + scriptMap.Substring(5);

                //Stop the site before making any changes
                if (!isNewSite)
                    siteRoot.Invoke("Stop");

                //Update the application:
                siteRoot.InvokeSet("AppPoolId", appPool );
                siteRoot.InvokeSet("AuthFlags", "5"); //Anonymous & Integrated
                siteRoot.InvokeSet("DefaultDoc", "Default.aspx");
                siteRoot.InvokeSet("AccessFlags", "513"); //Read & Script
                if (scriptMap != null)
                    AddOrSetProperty(siteRoot.Properties["ScriptMaps"], "*,", scriptMap);
                // Commits the site-level settings before the Root node is opened; the site was
                // stopped above only if it already existed.
                siteRoot.CommitChanges();

                //Update the root of the application:
                if (!isNewSite)
                {
                    // Only an existing site's Root is updated, since a new site already got its
                    // path from CreateNewSite.
                    using (var siteRootApp = new DirectoryEntry("IIS://localhost/w3svc/" + siteId + "/Root"))
                    {
                        siteRootApp.InvokeSet("AppPoolId", appPool);
                        siteRootApp.InvokeSet("Path", path);
                        siteRootApp.InvokeSet("AuthFlags", "5"); //Anonymous & Integrated
                        siteRootApp.InvokeSet("DefaultDoc", "Default.aspx");
                        siteRootApp.InvokeSet("AccessFlags", "513"); //Read & Script
                        if (scriptMap != null)
                            AddOrSetProperty(siteRootApp.Properties["ScriptMaps"], "*,", scriptMap);
                        siteRootApp.CommitChanges();
                    }
                }
                
                // Start runs for both new and existing sites, after all changes are committed.
                siteRoot.Invoke("Start");
            }

            // Runs after the site is started and after its metabase entry is closed.
            RegisterASPNET(siteId);
        }

        /// <summary>
        /// Removes the pool with all its children if it exists; a missing pool is not an error.
        /// </summary>
        public override void DeleteAppPool(string name)
        {
            using (var appPools = new DirectoryEntry("IIS://localhost/w3svc/AppPools"))
            {
                var appPool = FindEntry(appPools.Children, d => d.Name == name);
                if (appPool != null)
                    appPool.DeleteTree();
            }
        }

        /// <summary>
        /// Matches by ServerComment like CreateWebSite, so it removes the site that call created or
        /// reused; with no match it does nothing.
        /// </summary>
        public override void DeleteWebSite(string name)
        {
            using (var sites = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                var site = FindEntry(sites.Children, d => object.Equals(GetProperty(d, "ServerComment"), name));
                if (site != null)
                    site.DeleteTree();
            }
        }

        /// <summary>
        /// Re-applies only the wildcard script map to the site and its Root, without stopping the
        /// site or changing any other property. A site with this ServerComment must exist, because
        /// the lookup result's Name is read directly.
        /// </summary>
        public override void UpdateWebSiteConfiguration(string name)
        {
            string siteID;
            using (var sites = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                //Find an existing site with a matching comment and use it (can only have one site for each app here)
                siteID = FindEntry(sites.Children, d => object.Equals(GetProperty(d, "ServerComment"), name)).Name;
            }

            using (var siteRoot = new DirectoryEntry("IIS://localhost/w3svc/" + siteID))
            {
                //Get default ScriptMap value
                var scriptMap = FindPropertyValue(siteRoot.Properties["ScriptMaps"], ".aspx");
                if (scriptMap != null)
                    scriptMap = "*" + scriptMap.Substring(5);

                //Update the application:
                if (scriptMap != null)
                    AddOrSetProperty(siteRoot.Properties["ScriptMaps"], "*,", scriptMap);
                // Committed even when no .aspx entry was found and nothing changed.
                siteRoot.CommitChanges();

                //Update the root of the application:
                using (var siteRootApp = new DirectoryEntry("IIS://localhost/w3svc/" + siteID + "/Root"))
                {
                    if (scriptMap != null)
                        AddOrSetProperty(siteRootApp.Properties["ScriptMaps"], "*,", scriptMap);
                    siteRootApp.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Checks every site's ServerBindings and returns the ServerComment of the first one bound
        /// to the port, or an empty string if that site has no comment.
        /// </summary>
        public override string GetConflictingSite(int port)
        {
            using (var sites = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                foreach (DirectoryEntry site in sites.Children)
                {
                    var value = GetProperty(site, "ServerBindings");
                    // GetProperty returns the property collection's Value, which is an object
                    // array when a site has several bindings and a single object when it has one;
                    // a single value is wrapped so both are looped the same way.
                    foreach (var binding in value as object[] ?? new[] { value })
                    {
                        // A null binding becomes an empty string and is skipped.
                        var serverBindings = (binding ?? "").ToString();
                        if (!string.IsNullOrEmpty(serverBindings))
                        {
                            var sitePort = this.ExtractPort(serverBindings);
                            if (sitePort == port)
                                return (GetProperty(site, "ServerComment") ?? "").ToString();
                        }
                    }
                }
            }

            return null;
        }

        #region Private Methods

        /// <summary>
        /// Compared case-sensitively, so "networkservice" falls to the default 3.
        /// </summary>
        private static int GetIdentityType(string user)
        {
            switch (user)
            {
                case "LocalSystem":
                    return 0;
                case "NetworkService":
                    return 2;
                case "LocalService":
                    return 1;
                default:
                    return 3;
            }
        }

        /// <summary>
        /// Returns the first entry, as a string, whose text starts with the pattern ignoring case,
        /// or null when none does or the collection is empty.
        /// </summary>
        private static string FindPropertyValue(PropertyValueCollection values, string pattern)
        {
            foreach (object o in values)
            {
                if (o != null && o.ToString().StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                    return o.ToString();
            }
            return null;
        }

        /// <summary>
        /// Scans the entry's property names for an exact, case-sensitive match before indexing, so
        /// a property the entry lacks yields null. For a multi-valued property the returned Value
        /// is an object array.
        /// </summary>
        private static object GetProperty(DirectoryEntry entry, string propertyName)
        {
            foreach (string propName in entry.Properties.PropertyNames)
            {
                if (propName == propertyName)
                {
                    var values = entry.Properties[propName];
                    if (values != null)
                        return values.Value;
                    else
                        return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Linear search that returns the first child entry passing the test, or null after
        /// enumerating all of them.
        /// </summary>
        private static DirectoryEntry FindEntry(System.Collections.IEnumerable entries, Predicate<DirectoryEntry> testDir)
        {
            foreach (DirectoryEntry dir in entries)
                if (testDir(dir))
                    return dir;

            return null;
        }

        /// <summary>
        /// Replaces the first entry that starts with the pattern (case-sensitive) with the new
        /// value, or appends the value when no entry starts with it. If the matching entry already
        /// equals the value, the collection is left untouched, so repeated calls do not duplicate
        /// the wildcard map. The change is saved only by the caller's CommitChanges.
        /// </summary>
        private static void AddOrSetProperty(PropertyValueCollection values, string pattern, string value)
        {
            object oldValue = null;

            // Determine if the element exists and if it is already equal to the desired value
            foreach (object o in values)
            {
                if (o != null && o.ToString().StartsWith(pattern))
                {
                    // If already equal, we are done here
                    if (o.ToString() == value)
                        return;

                    // else update the element
                    oldValue = o;
                    break;
                }
            }

            if (oldValue != null)
                values.Remove(oldValue);
            values.Add(value);
        }

        /// <summary>
        /// Runs aspnet_regiis.exe from the directory of the runtime this process is using, with
        /// arguments such as -s W3SVC/3/ROOT for site 3.
        /// </summary>
        private void RegisterASPNET(string siteId)
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo()
            {
                FileName = Path.Combine(System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(), "aspnet_regiis.exe"),
                WorkingDirectory = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                Arguments = string.Format("-s W3SVC/{0}/ROOT", siteId)
            };

            using (var process = new System.Diagnostics.Process() { StartInfo = startInfo })
            {
                process.Start();
                // Output and error are redirected and read asynchronously with no handler
                // attached, so the tool cannot block on a full pipe and its text is discarded.
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waits at most 60 seconds. The exit code is not read, and if the tool is still
                // running the method returns anyway.
                process.WaitForExit(60000);
            }
        }
        #endregion

    }

    /// <summary>
    /// Each call loads the configuration through a new ServerManager and writes it back on
    /// CommitChanges.
    /// </summary>
    internal sealed  class IIS7 : IIS
    {
        public IIS7()
        {
            // Creates and disposes a ServerManager only to test that one can be created; an
            // exception here makes the static constructor fall back to IIS6.
            using(new ServerManager()) { }
        }

        public override void CreateAppPool(string name, string user, string password)
        {
            using (var server = new ServerManager())
            {
                // Reuses a pool of the same name or adds one, so repeated calls update it.
                var ap = server.ApplicationPools[name] ?? server.ApplicationPools.Add(name);

                // The Classic pipeline, the v2.0 runtime and a ten-minute idle timeout are set on
                // every call, overwriting any earlier values.
                ap.ManagedPipelineMode = ManagedPipelineMode.Classic;
                ap.ManagedRuntimeVersion = "v2.0";
                ap.ProcessModel.IdleTimeout = new TimeSpan(0, 10, 0);

                // Names are matched case-sensitively; any name other than the three built-in
                // accounts is treated as a specific user whose password is stored with the pool.
                switch (user)
                {
                    case "LocalSystem":
                        ap.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                        break;
                    case "LocalService":
                        ap.ProcessModel.IdentityType = ProcessModelIdentityType.LocalService;
                        break;
                    case "NetworkService":
                        ap.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;
                        break;
                    default:
                        ap.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                        ap.ProcessModel.UserName = user;
                        ap.ProcessModel.Password = password;
                        this.AddUserToGroup(user);
                        break;
                }

                server.CommitChanges();
            }
        }

        public override void DeleteAppPool(string name)
        {
            using (var server = new ServerManager())
            {
                // A missing pool leaves the collection unchanged, and the commit still runs.
                var appPool = FindItem(server.ApplicationPools, p => p.Name == name);
                if (appPool != null)
                    server.ApplicationPools.Remove(appPool);
                
                server.CommitChanges();
            }
        }

        /// <summary>
        /// Sites are matched by name. An existing site keeps its binding and physical path and only
        /// has its default application pool changed. A new site gets an http binding such as
        /// "*:8080:" for port 8080 and an empty host name.
        /// </summary>
        public override void CreateWebSite(string name, string path, string appPool, int port, string hostName)
        {
            using (var server = new ServerManager())
            {
                (FindItem(server.Sites, s => s.Name == name) ?? server.Sites.Add(name, "http", string.Format("*:{0}:{1}", port, hostName), path)).ApplicationDefaults.ApplicationPoolName = appPool;
                server.CommitChanges();
            }
        }

        public override void DeleteWebSite(string name)
        {
            using (var server = new ServerManager())
            {
                var site = FindItem(server.Sites, s => s.Name == name);
                if (site != null)
                    server.Sites.Remove(site);
                
                server.CommitChanges();
            }
        }

        /// <summary>
        /// Expects a pool named after the site with "AppPool" appended, so "Site1" gives
        /// "Site1AppPool". That pool must exist, since the indexer's result is used directly, and
        /// only its pipeline mode is reset to Classic.
        /// </summary>
        public override void UpdateWebSiteConfiguration(string name)
        {
            using (var server = new ServerManager())
            {
                var appPool = server.ApplicationPools[name + "AppPool"];
                appPool.ManagedPipelineMode = ManagedPipelineMode.Classic;
                server.CommitChanges();
            }
        }

        /// <summary>
        /// Returns the name of the first site that has any binding whose port, read from its
        /// address:port:host text, equals the given one.
        /// </summary>
        public override string GetConflictingSite(int port)
        {
            using (var server = new ServerManager())
            {
                foreach (var site in server.Sites)
                {
                    foreach (var binding in site.Bindings)
                    {
                        var sitePort = this.ExtractPort(binding.BindingInformation);
                        if (sitePort == port)
                            return site.Name;
                    }
                }
            }

            return null;
        }

        #region Private Methods

        /// <summary>
        /// Linear search returning the first item that passes the test, or null; the class
        /// constraint lets null be returned.
        /// </summary>
        private static T FindItem<T>(IEnumerable<T> items, Predicate<T> testItem) where T : class
        {
            foreach (T item in items)
                if (testItem(item))
                    return item;

            return null;
        }
        #endregion
    }
}
