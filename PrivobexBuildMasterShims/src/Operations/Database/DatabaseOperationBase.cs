/*
 * Base for database operations, adding a Provider property that names one of the application's
 * database providers. GetProvider and GetProviderId each query the application's provider list and
 * match that name case-insensitively. The first rebuilds a provider object from its stored
 * configuration and the second returns its numeric id. Both throw InvalidOperationException when
 * no name matches.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers.Database;

namespace Privobex.BuildMaster.Shims.Operations.Database
{
    /// <summary>
    /// Provides a common framework for database operations.
    /// </summary>
    public abstract class DatabaseOperationBase : ExecuteOperation
    {
        protected DatabaseOperationBase()
        {
        }

        [ScriptAlias("Provider")]
        public string ProviderName { get; set; }

        /// <summary>
        /// Gets the database provider configured to be used by this operation.
        /// </summary>
        /// <param name="context">The currently executing operation context.</param>
        protected DatabaseProviderBase GetProvider(IOperationExecutionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // Only the first case-insensitive match is used, so if two names differ only in case,
            // the order the stored procedure returns decides which one wins.
            var provider = (from p in StoredProcs.DatabaseChangeScripts_GetDatabaseProviders(context.ApplicationId, null).Enumerate()
                            where string.Equals(p.Provider_Name, this.ProviderName, StringComparison.OrdinalIgnoreCase)
                            select p).FirstOrDefault();
            if (provider == null)
                throw new InvalidOperationException("Invalid database provider: " + this.ProviderName);

            // The stored configuration is persisted-object XML, deserialized into a new provider
            // instance on every call.
            return (DatabaseProviderBase)Util.Persistence.DeserializeFromPersistedObjectXml(provider.Provider_Configuration);
        }
        protected int GetProviderId(IOperationExecutionContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            // FirstOrDefault over ints yields 0 when nothing matches, so an unknown name gives
            // providerId 0, which the next check turns into an exception.
            int providerId = (from p in StoredProcs.DatabaseChangeScripts_GetDatabaseProviders(context.ApplicationId, null).Enumerate()
                              where string.Equals(p.Provider_Name, this.ProviderName, StringComparison.OrdinalIgnoreCase)
                              select p.Provider_Id).FirstOrDefault();
            if (providerId <= 0)
                throw new InvalidOperationException("Invalid database provider: " + this.ProviderName);

            return providerId;
        }
    }
}
