using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Diagnostics;
using System.Data.SqlClient;
using Microsoft.Win32;
using Microsoft.Web.Administration;
using System.Xml.Linq;

namespace Privobex.BuildMaster.Uninstaller
{
    public abstract class IIS
    {
        private static readonly IIS current;

        public abstract void CreateAppPool(string name, string user, string password);
        public abstract void DeleteAppPool(string name);
        public abstract void CreateWebSite(string name, string path, string appPool, int port, string hostName);
        public abstract void DeleteWebSite(string name);
        public abstract void UpdateWebSiteConfiguration(string name);
        public abstract string GetConflictingSite(int port);

        /// <summary>
        /// Constructing IIS7 opens a ServerManager. Any exception there selects IIS6 instead, and
        /// the choice then never changes.
        /// </summary>
        static IIS()
        {
            try
            {
                current = new IIS7();
            }
            catch { current = new IIS6(); }
        }

        public static IIS Current
        {
            get
            {
                return current;
            }
        }

        /// <summary>
        /// Binding strings have the form address:port:host and need at least three parts. "*:80:"
        /// gives 80 and ":8080:site" gives 8080, while "80" or a non-numeric port gives null.
        /// </summary>
        protected int? ExtractPort(string bindingInfo)
        {
            var bindParts = bindingInfo.Split(':');
            int port;
            if (bindParts.Length >= 3 && int.TryParse(bindParts[1], out port))
                return port;
            return null;
        }

        protected void AddUserToGroup(string userName)
        {
            if (!userName.Contains("\\"))
                userName = Environment.MachineName + "\\" + userName;

            var root = new DirectoryEntry("WinNT://" + Environment.MachineName + ",computer");
            var userPath = "WinNT://" + userName.Replace('\\','/') + ",user";

            // Declared outside the try blocks so that the group entries can be disposed after both
            // attempts.
            DirectoryEntry wpgGroup = null;

            try
            {
                wpgGroup = root.Children.Find("IIS_WPG", "group");
                if (wpgGroup != null)
                    wpgGroup.Invoke("Add", new object[] { userPath });
            }
            catch { }
            
            DirectoryEntry iusrsGroup = null;

            try
            {
                iusrsGroup = root.Children.Find("IIS_IUSRS", "group");
                if (iusrsGroup != null)
                    iusrsGroup.Invoke("Add", new object[] { userPath });
            }
            catch { }

            if (wpgGroup != null)
                wpgGroup.Dispose();
            if (iusrsGroup != null)
                iusrsGroup.Dispose();
            root.Dispose();
        }
    }

    /// <summary>
    /// Drives IIS through the metabase: sites are reached by their id but matched by their
    /// ServerComment.
    /// </summary>
    internal sealed class IIS6 : IIS
    {
        public IIS6()
        {
        }

        /// <summary>
        /// The pool is found by its entry name, or added as an IIsApplicationPool, and all changes
        /// are written by the single CommitChanges at the end. Only a custom account, identity type
        /// 3, gets the WAM user name and password set and is added to the worker groups.
        /// </summary>
        public override void CreateAppPool(string name, string user, string password)
        {
            using (var appPools = new DirectoryEntry("IIS://localhost/w3svc/AppPools"))
            {
                var entry = FindEntry(appPools.Children, d => d.Name == name);
                if (entry == null)
                    entry = appPools.Children.Add(name, "IIsApplicationPool");

                int type = GetIdentityType(user);
                entry.InvokeSet("AppPoolIdentityType", new object[] { type });

                if (type == 3)
                {
                    entry.InvokeSet("WAMUserName", new object[] { user });
                    entry.InvokeSet("WAMUserPass", new object[] { password });

                    AddUserToGroup(user);

                }

                entry.CommitChanges();
            }
        }

        /// <summary>
        /// A missing site is created with CreateNewSite, which returns its id, and shouldRestart
        /// marks it as new. An existing site is stopped first, and its Root directory then gets the
        /// same settings, including the path. Both kinds are started at the end and registered with
        /// ASP.NET.
        /// </summary>
        public override void CreateWebSite(string name, string path, string appPool, int port, string hostName)
        {
            bool shouldRestart = false;
            string siteId;
            using (var service = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                var site = FindEntry(service.Children, d => Equals(GetProperty(d, "ServerComment"), name));
                if (site == null)
                {
                    // With port 80 and an empty host name, the binding is ":80:".
                    string binding = string.Format(":{0}:{1}", port, hostName);
                    siteId = service.Invoke("CreateNewSite", new object[] { name, new object[] { binding }, path }).ToString();
                    shouldRestart = true;
                }
                else
                    siteId = site.Name;
            }

            using (var site = new DirectoryEntry("IIS://localhost/w3svc/" + siteId))
            {
                // The lookup ignores case. When there is no .aspx map, no wildcard map is added.
                string scriptMap = FindPropertyValue(site.Properties["ScriptMaps"], ".aspx");
                if (scriptMap != null)
                    scriptMap = "*" + scriptMap.Substring(5);    //to replace the first 5 chars (".aspx") with "*". The "*" character turns the extension into
                                                            //a wildcard, so that 404;aspx will be handled by aspnet_isapi.dll

                if (!shouldRestart)
                    site.Invoke("Stop", new object[0]);

                site.InvokeSet("AppPoolId", new object[] { appPool });
                site.InvokeSet("AuthFlags", new object[] { "5" });
                site.InvokeSet("DefaultDoc", new object[] { "Default.aspx" });
                site.InvokeSet("AccessFlags", new object[] { "513" });
                // Any existing map starting with "*," is replaced, so running this again doesn't
                // add a second wildcard map.
                if (scriptMap != null) AddOrSetProperty(site.Properties["ScriptMaps"], "*,", scriptMap);

                // The site is committed before its Root entry is opened and changed.
                site.CommitChanges();

                if (!shouldRestart)
                {
                    using (var child = new DirectoryEntry("IIS://localhost/w3svc/" + siteId + "/Root"))
                    {
                        child.InvokeSet("AppPoolId", new object[] { appPool });
                        child.InvokeSet("Path", new object[] { path });
                        child.InvokeSet("AuthFlags", new object[] { "5" });
                        child.InvokeSet("DefaultDoc", new object[] { "Default.aspx" });
                        child.InvokeSet("AccessFlags", new object[] { "513" });
                        if (scriptMap != null) AddOrSetProperty(child.Properties["ScriptMaps"], "*,", scriptMap);

                        child.CommitChanges();

                    }
                }

                site.Invoke("Start", new object[0]);
            }

            RegisterASPNET(siteId);
        }

        /// <summary>
        /// The pool is matched by entry name, and DeleteTree removes it with its children. A
        /// missing pool is left alone.
        /// </summary>
        public override void DeleteAppPool(string name)
        {
            using (var appPools = new DirectoryEntry("IIS://localhost/w3svc/AppPools"))
            {
                var entry = FindEntry(appPools.Children, d => d.Name == name);
                if (entry != null)
                    entry.DeleteTree();
            }
        }

        /// <summary>
        /// The site is matched by ServerComment, as in CreateWebSite, and nothing happens when no
        /// site has that name.
        /// </summary>
        public override void DeleteWebSite(string name)
        {
            using (var service = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                var entry = FindEntry(service.Children, d => Equals(GetProperty(d, "ServerComment"), name));
                if (entry != null)
                    entry.DeleteTree();
            }
        }

        /// <summary>
        /// Only reapplies the wildcard script map, on the site and on its Root directory. The site
        /// must exist: otherwise FindEntry returns null, and reading Name throws
        /// NullReferenceException.
        /// </summary>
        public override void UpdateWebSiteConfiguration(string name)
        {
            string siteId;
            using (var service = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                siteId = FindEntry(service.Children, d => Equals(GetProperty(d, "ServerComment"), name)).Name;
            }
            using (var site = new DirectoryEntry("IIS://localhost/w3svc/" + siteId))
            {
                string scriptMap = FindPropertyValue(site.Properties["ScriptMaps"], ".aspx");
                if (scriptMap != null)
                    scriptMap = "*" + scriptMap.Substring(5);    //to replace the first 5 chars (".aspx") with "*". The "*" character turns the extension into
                                                                 //a wildcard, so that 404;aspx will be handled by aspnet_isapi.dll

                if (scriptMap != null) AddOrSetProperty(site.Properties["ScriptMaps"], "*,", scriptMap);

                site.CommitChanges();

                using (var child = new DirectoryEntry("IIS://localhost/w3svc/" + siteId + "/Root"))
                {
                    if (scriptMap != null) AddOrSetProperty(child.Properties["ScriptMaps"], "*,", scriptMap);
                    child.CommitChanges();
                }
            }
        }

        /// <summary>
        /// Walks every child of w3svc, and entries without ServerBindings give null and are
        /// skipped. The first site with a binding on the port is named by its ServerComment, or by
        /// empty text when it has none. Null means no metabase binding uses the port.
        /// </summary>
        public override string GetConflictingSite(int port)
        {
            using (var service = new DirectoryEntry("IIS://localhost/w3svc"))
            {
                foreach (DirectoryEntry entry in service.Children)
                {
                    var value = GetProperty(entry, "ServerBindings");
                    // A single binding comes back as a string and several as an object array, so a
                    // lone value is wrapped to loop the same way.
                    foreach (var binding in value as object[] ?? new[] { value })
                    {
                        var bindings = (binding ?? "").ToString();
                        if (!string.IsNullOrEmpty(bindings))
                        {
                            int? p = ExtractPort(bindings);
                            if (p == port)
                                return (GetProperty(entry, "ServerComment") ?? "").ToString();
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Maps the three built-in account names to their identity codes, matching exactly and
        /// case-sensitively. Any other name gives 3, which CreateAppPool treats as a custom
        /// account.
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
        /// Returns the first value whose text starts with the pattern, ignoring case, or null.
        /// </summary>
        private static string FindPropertyValue(PropertyValueCollection values, string pattern)
        {
            foreach (var val in values)
            {
                if (val != null && val.ToString().StartsWith(pattern, StringComparison.OrdinalIgnoreCase))
                    return val.ToString();
            }
            return null;
        }

        /// <summary>
        /// Looks the name up case-sensitively among the entry's property names and returns null
        /// when it is absent. For a multi-valued property, Value holds an object array.
        /// </summary>
        private static object GetProperty(DirectoryEntry entry, string propertyName)
        {
            foreach (string prop in entry.Properties.PropertyNames)
            {
                if (prop == propertyName)
                {
                    var values = entry.Properties[prop];
                    if (values != null)
                        return values.Value;
                    return null;
                }
            }
            return null;
        }

        private static DirectoryEntry FindEntry(IEnumerable entries, Predicate<DirectoryEntry> testDir)
        {
            foreach (DirectoryEntry entry in entries)
            {
                if (testDir(entry))
                    return entry;
            }
            return null;
        }

        /// <summary>
        /// Unlike in FindPropertyValue, the prefix match here is case-sensitive. If the first value
        /// with the prefix already equals the new one, nothing changes. Otherwise that value is
        /// removed and the new one appended, so "*,old" is replaced by "*,new" at the end of the
        /// list. Only the first match is removed.
        /// </summary>
        private static void AddOrSetProperty(PropertyValueCollection values, string pattern, string value)
        {

            object existingVal = null;
            foreach (var currVal in values)
            {
                if (currVal != null && currVal.ToString().StartsWith(pattern))
                {
                    if (currVal.ToString() == value)
                        return;

                    existingVal = currVal;
                    break;
                }
            }

            if (existingVal != null)
                values.Remove(existingVal);

            values.Add(value);
        }

        /// <summary>
        /// Runs aspnet_regiis.exe from the current runtime's directory with -s on the site's ROOT;
        /// siteId 3 gives "-s W3SVC/3/ROOT".
        /// </summary>
        private void RegisterASPNET(string siteId)
        {
            //aspnet registration
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(
                    System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),
                    "aspnet_regiis.exe"
                ),
                WorkingDirectory = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory(),
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                Arguments = string.Format("-s W3SVC/{0}/ROOT", siteId)
            };

            using (var p = new Process
            {
                StartInfo = psi
            })
            {
                p.Start();
                // Both redirected streams are read asynchronously with no handlers, so the output
                // is dropped, but the child can't block on a full pipe.
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Waits at most 60 seconds; disposing the Process afterwards does not stop a child
                // that is still running.
                p.WaitForExit(60000);
            }
        }
    }

    /// <summary>
    /// Drives IIS through ServerManager; each call opens its own manager and commits before
    /// disposing it.
    /// </summary>
    internal sealed class IIS7 : IIS
    {
        /// <summary>
        /// Opening and disposing a ServerManager here makes IIS7 construction throw when the
        /// manager can't be opened, and the static constructor of IIS turns that into the IIS6
        /// fallback.
        /// </summary>
        public IIS7()
        {
            using (var man = new ServerManager())
            {
                //just see if this throws an error
            }
        }

        /// <summary>
        /// A missing pool is added. Every call sets Classic pipeline mode, the v2.0 runtime and a
        /// 10-minute idle timeout. Built-in account names pick their identity type; any other name
        /// is set as a specific user with the given password and added to the worker groups.
        /// </summary>
        public override void CreateAppPool(string name, string user, string password)
        {
            using (var man = new ServerManager())
            {
                var pool = man.ApplicationPools[name] ?? man.ApplicationPools.Add(name);
                pool.ManagedPipelineMode = ManagedPipelineMode.Classic;
                pool.ManagedRuntimeVersion = "v2.0";
                pool.ProcessModel.IdleTimeout = TimeSpan.FromMinutes(10);

                switch (user)
                {
                    case "LocalSystem":
                        pool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalSystem;
                        break;
                    case "LocalService":
                        pool.ProcessModel.IdentityType = ProcessModelIdentityType.LocalService;
                        break;
                    case "NetworkService":
                        pool.ProcessModel.IdentityType = ProcessModelIdentityType.NetworkService;
                        break;
                    default:
                        pool.ProcessModel.IdentityType = ProcessModelIdentityType.SpecificUser;
                        pool.ProcessModel.UserName = user;
                        pool.ProcessModel.Password = password;

                        AddUserToGroup(user);

                        break;
                }

                man.CommitChanges();
            }

            
        }

        /// <summary>
        /// Changes are committed even when no pool matched.
        /// </summary>
        public override void DeleteAppPool(string name)
        {
            using (var man = new ServerManager())
            {
                var pool = FindItem(man.ApplicationPools, p => p.Name == name);
                if (pool != null) man.ApplicationPools.Remove(pool);
                
                man.CommitChanges();
            }
        }

        /// <summary>
        /// An existing site keeps its binding and path, and only its default application pool is
        /// changed. A new site gets the binding "*:80:" for port 80 and no host name.
        /// </summary>
        public override void CreateWebSite(string name, string path, string appPool, int port, string hostName)
        {
            using (var man = new ServerManager())
            {
                var site = FindItem(man.Sites, s => s.Name == name) ?? man.Sites.Add(name, "http", string.Format("*:{0}:{1}", port, hostName), path);
                site.ApplicationDefaults.ApplicationPoolName = appPool;
                man.CommitChanges();
            }
        }

        public override void DeleteWebSite(string name)
        {
            using (var man = new ServerManager())
            {
                var site = FindItem(man.Sites, s => s.Name == name);
                if (site != null) man.Sites.Remove(site);
                
                man.CommitChanges();
            }
        }

        /// <summary>
        /// Unlike IIS6, this edits the pool named after the site plus "AppPool", so site Web uses
        /// WebAppPool, and it only sets Classic mode. A missing pool gives null from the indexer
        /// and then a NullReferenceException.
        /// </summary>
        public override void UpdateWebSiteConfiguration(string name)
        {
            using (var man = new ServerManager())
            {
                var pool = man.ApplicationPools[name + "AppPool"];
                pool.ManagedPipelineMode = ManagedPipelineMode.Classic;
                man.CommitChanges();
            }
        }

        /// <summary>
        /// Binding information such as "*:8080:" gives 8080. The first site with a binding on the
        /// port is returned by name, or null when there is none.
        /// </summary>
        public override string GetConflictingSite(int port)
        {
            using (var man = new ServerManager())
            {
                foreach (Site site in man.Sites)
                {
                    foreach (Binding binding in site.Bindings)
                    {
                        int? p = ExtractPort(binding.BindingInformation);
                        if (p == port)
                            return site.Name;
                    }
                }
            }
            return null;
        }

        private static T FindItem<T>(IEnumerable<T> items, Predicate<T> testItem) where T : class
        {
            foreach (var item in items)
            {
                if (testItem(item))
                    return item;
            }
            return null;
        }
    }
}
