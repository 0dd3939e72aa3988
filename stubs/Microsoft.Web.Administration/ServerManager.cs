// Stand-in for IIS's Microsoft.Web.Administration: sites and pools kept in the XML file named by MICROSOFT_WEB_ADMINISTRATION_CONFIG.
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ManagedPipelineMode
    {
        Integrated,
        Classic
    }

    public enum ProcessModelIdentityType
    {
        LocalSystem,
        LocalService,
        NetworkService,
        SpecificUser,
        ApplicationPoolIdentity
    }

    public sealed class ServerManager : IDisposable
    {
        public const string ConfigVariable = "MICROSOFT_WEB_ADMINISTRATION_CONFIG";

        private readonly string path;

        /// <summary>
        /// Unlike the real ServerManager, which reads IIS's applicationHost.config, this stub loads
        /// pools and sites from the XML file named by the environment variable. It throws when that
        /// variable is unset and starts with empty collections when the file does not exist.
        /// </summary>
        public ServerManager()
        {
            this.path = Environment.GetEnvironmentVariable(ConfigVariable);
            if (string.IsNullOrEmpty(this.path))
                throw new InvalidOperationException(ConfigVariable + " is not set.");

            this.ApplicationPools = new ApplicationPoolCollection();
            this.Sites = new SiteCollection();
            if (!File.Exists(this.path))
                return;

            var root = XDocument.Load(this.path).Root;
            foreach (var e in root.Elements("pool"))
            {
                var pool = this.ApplicationPools.Add((string)e.Attribute("name"));
                pool.ManagedPipelineMode = (ManagedPipelineMode)Enum.Parse(typeof(ManagedPipelineMode), (string)e.Attribute("pipeline"));
                pool.ManagedRuntimeVersion = (string)e.Attribute("runtime");
                pool.ProcessModel.IdentityType = (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), (string)e.Attribute("identity"));
                pool.ProcessModel.UserName = (string)e.Attribute("user");
                pool.ProcessModel.Password = (string)e.Attribute("password");
                pool.ProcessModel.IdleTimeout = (TimeSpan)e.Attribute("idleTimeout");
            }

            foreach (var e in root.Elements("site"))
            {
                var site = new Site { Name = (string)e.Attribute("name"), PhysicalPath = (string)e.Attribute("path") };
                site.ApplicationDefaults.ApplicationPoolName = (string)e.Attribute("pool");
                foreach (var b in e.Elements("binding"))
                    site.Bindings.Add(new Binding { BindingInformation = (string)b.Attribute("information") });
                this.Sites.Add(site);
            }
        }

        public ApplicationPoolCollection ApplicationPools { get; private set; }
        public SiteCollection Sites { get; private set; }

        /// <summary>
        /// Rewrites that XML file as a whole from the in-memory pools and sites, where the real
        /// method saves to IIS's own configuration.
        /// </summary>
        public void CommitChanges()
        {
            new XElement(
                "iis",
                this.ApplicationPools.Select(p => new XElement(
                    "pool",
                    new XAttribute("name", p.Name),
                    new XAttribute("pipeline", p.ManagedPipelineMode),
                    new XAttribute("runtime", p.ManagedRuntimeVersion ?? string.Empty),
                    new XAttribute("identity", p.ProcessModel.IdentityType),
                    new XAttribute("user", p.ProcessModel.UserName ?? string.Empty),
                    new XAttribute("password", p.ProcessModel.Password ?? string.Empty),
                    new XAttribute("idleTimeout", p.ProcessModel.IdleTimeout))),
                this.Sites.Select(s => new XElement(
                    "site",
                    new XAttribute("name", s.Name),
                    new XAttribute("path", s.PhysicalPath ?? string.Empty),
                    new XAttribute("pool", s.ApplicationDefaults.ApplicationPoolName ?? string.Empty),
                    s.Bindings.Select(b => new XElement("binding", new XAttribute("information", b.BindingInformation))))))
                .Save(this.path);
        }

        /// <summary>
        /// Does nothing here, while the real ServerManager releases the configuration it holds.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public sealed class ApplicationPoolCollection : Collection<ApplicationPool>
    {
        public ApplicationPool this[string name]
        {
            get { return this.FirstOrDefault(p => p.Name == name); }
        }

        public ApplicationPool Add(string name)
        {
            if (this[name] != null)
                throw new InvalidOperationException("An application pool named " + name + " already exists.");

            var pool = new ApplicationPool { Name = name };
            this.Add(pool);
            return pool;
        }
    }

    public sealed class ApplicationPool
    {
        public ApplicationPool()
        {
            this.ProcessModel = new ProcessModel();
        }

        public string Name { get; set; }
        public ManagedPipelineMode ManagedPipelineMode { get; set; }
        public string ManagedRuntimeVersion { get; set; }
        public ProcessModel ProcessModel { get; private set; }
    }

    public sealed class ProcessModel
    {
        public ProcessModelIdentityType IdentityType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public TimeSpan IdleTimeout { get; set; }
    }

    public sealed class SiteCollection : Collection<Site>
    {
        /// <summary>
        /// bindingProtocol is ignored, so the binding keeps only its information string, whereas
        /// the real Add records the protocol on the new binding.
        /// </summary>
        public Site Add(string name, string bindingProtocol, string bindingInformation, string physicalPath)
        {
            if (this.Any(s => s.Name == name))
                throw new InvalidOperationException("A site named " + name + " already exists.");

            var site = new Site { Name = name, PhysicalPath = physicalPath };
            site.Bindings.Add(new Binding { BindingInformation = bindingInformation });
            this.Add(site);
            return site;
        }
    }

    public sealed class Site
    {
        public Site()
        {
            this.Bindings = new Collection<Binding>();
            this.ApplicationDefaults = new ApplicationDefaults();
        }

        public string Name { get; set; }
        public string PhysicalPath { get; set; }
        public Collection<Binding> Bindings { get; private set; }
        public ApplicationDefaults ApplicationDefaults { get; private set; }
    }

    public sealed class ApplicationDefaults
    {
        public string ApplicationPoolName { get; set; }
    }

    public sealed class Binding
    {
        public string BindingInformation { get; set; }
    }
}
