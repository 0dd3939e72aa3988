/*
 * Closes the issues tied to the current release through whichever of three routes the base class
 * chooses. The BuildMaster route reads the application's issues for the release from the database,
 * keeps only the BuildMaster-owned ones not yet closed, and closes each against the current build
 * number. The connection route hands the whole job to an IIssueCloser in one call. The legacy
 * route asks an IUpdatingProvider that can close issues to close each issue the provider returns.
 * Routes lacking the capability log an error and return.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.IssueTracking
{
    [ScriptAlias("Close-Issues")]
    [OperationProperties("Close Issues", "Closes all open issues associated with the current release.")]
    [Tag("issue-tracking")]
    public sealed class CloseIssuesOperation : IssueTrackingOperationBase
    {
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Close open issues for release"));
        }
        
        protected override void ExecuteForBuildMaster(IOperationExecutionContext context)
        {
            // ToList materializes the query before any closing begins, so the logged count matches
            // the issues attempted, and nothing is logged when the list is empty.
            var issues = Data.StoredProcs.Issues_GetIssues(context.ApplicationId, context.ReleaseNumber, null).Enumerate().Where(i => i.BuildMasterIssue_Indicator && !i.Closed_Indicator).ToList();
            if (issues.Count > 0)
            {
                this.LogInformation("Closing BuildMaster issues...");

                foreach (var issue in issues)
                {
                    this.LogDebug($"Closing issue #{issue.Issue_Id}...");
                    // The issue's own application id is passed together with the build number from
                    // the context, which records the build that closed it.
                    Data.StoredProcs.Issues_CloseIssue(issue.Application_Id, issue.Issue_Id, context.BuildNumber).Execute();
                }

                this.LogInformation($"{issues.Count} BuildMaster issues closed.");
            }
        }
        protected override void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext connectionContext, IOperationExecutionContext context)
        {
            var closer = connection as IIssueCloser;
            if (closer == null)
            {
                this.LogError("The application's issue tracker does not support closing issue.");
                return;
            }

            this.LogInformation($"Closing all open issues for release {context.ReleaseNumber}...");

            // Deciding which issues count as open, and how they are closed, is left to the
            // connection, so no count is available on this route.
            closer.CloseAllIssues(connectionContext);

            this.LogInformation("Done closing issues.");
        }
        protected override void ExecuteForLegacyProvider(IssueTrackingProviderBase provider, IOperationExecutionContext context)
        {
            var updatingProvider = provider as IUpdatingProvider;
            if (updatingProvider == null || !updatingProvider.CanCloseIssues)
            {
                this.LogError("The provider does not support updating issues.");
                return;
            }

            this.LogInformation($"Closing all open issues for release {context.ReleaseNumber}...");

            // The returned issues are not filtered by status here; each one is passed to
            // CloseIssue and counted.
            var issues = provider is IContextFilterable
                ? ((IContextFilterable)provider).GetIssues(context)
                : provider.GetIssues(context.ReleaseNumber);
            int count = 0;

            foreach (var issue in issues)
            {
                this.LogDebug($"Closing issue with ID {issue.IssueId}...");
                updatingProvider.CloseIssue(issue.IssueId);
                count++;
            }

            this.LogInformation($"{count} open issues closed.");
        }

    }
}
