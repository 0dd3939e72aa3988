/*
 * Base for operations that work through a stored source control provider chosen by name.
 * GetProvider builds a provider instance from its stored configuration, attaches it to the agent,
 * and forwards its log messages into the operation's own log. The caller owns the returned
 * instance and must dispose it.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.SourceControl
{
    public abstract class SourceControlOperationBase : ExecuteOperation
    {
        [ScriptAlias("Provider")]
        public string ProviderName { get; set; }

        protected SourceControlProviderBase GetProvider(IOperationExecutionContext context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            // Names are compared ignoring case and the first match wins; no match throws
            // InvalidOperationException naming the requested provider.
            var provider = StoredProcs.Providers_GetProviders(ProviderTypes.SourceControl, null, null).Enumerate().Where(p => string.Equals(p.Provider_Name, this.ProviderName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (provider == null)
                throw new InvalidOperationException("Invalid source control provider: " + this.ProviderName);
            
            // The cast throws InvalidCastException if the stored configuration does not
            // deserialize to a source control provider.
            var instance = (SourceControlProviderBase)Util.Persistence.DeserializeFromPersistedObjectXml(provider.Provider_Configuration);
            instance.SetAgent(context.Agent, false);
            instance.LogReceived += this.Provider_LogReceived;
            return instance;
        }

        /// <summary>
        /// Relays each provider log entry to the operation's log at its original level.
        /// </summary>
        private void Provider_LogReceived(object sender, LogReceivedEventArgs e)
        {
            base.Log(e.LogLevel, e.Message);
        }
    }
}
