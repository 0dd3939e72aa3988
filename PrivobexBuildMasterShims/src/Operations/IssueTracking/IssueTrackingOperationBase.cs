/*
 * Defines a base for operations that act on an application's issue tracker, and picks one of three
 * paths on each execution. An application with stored connection configuration gets a deserialized
 * connection. One with only a legacy provider id gets a deserialized provider. Anything else runs
 * the built-in path, including an application that can't be found. Subclasses supply the three
 * paths; exactly one is called, synchronously, and Complete is then returned.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;

namespace Privobex.BuildMaster.Shims.Operations.IssueTracking
{
    public abstract class IssueTrackingOperationBase : ExecuteOperation
    {
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            // A missing application id is looked up as 0. FirstOrDefault leaves application null
            // when no row comes back, and the null-conditional checks below then send it to
            // ExecuteForBuildMaster.
            var application = StoredProcs.Applications_GetApplication(context.ApplicationId ?? 0).Enumerate().FirstOrDefault();

            if (!string.IsNullOrEmpty(application?.IssueTrackerConnection_Configuration))
            {
                var connection = (IssueTrackerConnectionBase)Util.Persistence.DeserializeFromPersistedObjectXml(application.IssueTrackerConnection_Configuration);
                this.ExecuteForConnection(connection, new IssueTrackerConnectionContext(context.ApplicationId, context.ReleaseNumber), context);
            }
            else if (application?.IssueTracking_Provider_Id != null)
            {
                var provider = StoredProcs.Providers_GetProvider(application.IssueTracking_Provider_Id.Value).Execute();
                // The provider is disposed after the call, and while it runs its logged messages
                // are forwarded into this operation's log.
                using (var instance = (IssueTrackingProviderBase)Util.Persistence.DeserializeFromPersistedObjectXml(provider.Provider_Configuration))
                {
                    instance.MessageLogged += (s, e) => this.Log(e.Level, e.Message);
                    this.ExecuteForLegacyProvider(instance, context);
                }
            }
            else
            {
                this.ExecuteForBuildMaster(context);
            }

            return Complete;
        }

        protected abstract void ExecuteForBuildMaster(IOperationExecutionContext context);
        protected abstract void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext connectionContext, IOperationExecutionContext context);
        protected abstract void ExecuteForLegacyProvider(IssueTrackingProviderBase provider, IOperationExecutionContext context);
    }
}
