/*
 * Posts the same comment text to the current release's issues, optionally narrowed to one status.
 * It works through one of two routes supplied by the base class: an issue tracker connection that
 * implements IIssueCommenter, or a legacy provider that implements IUpdatingProvider and can
 * append to issue descriptions. Each route first checks for that capability, and logs an error and
 * stops if it is absent. Otherwise it enumerates the issues, filters them by status ignoring case,
 * and writes to each in turn while counting them for the closing log line. The BuildMaster route
 * does nothing.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.IssueTracking
{
    [ScriptAlias("Add-Issue-Comment")]
    [OperationProperties("Add Comment to Issue", "Writes a comment to all issues of the current release that have a specific status.")]
    [Tag("issue-tracking")]
    public sealed class AddIssueCommentOperation : IssueTrackingOperationBase
    {
        /// <summary>
        /// Text written to each matching issue; it is passed unchanged to the tracker or provider.
        /// </summary>
        [ScriptAlias("Text")]
        public string CommentText { get; set; }
        /// <summary>
        /// Status to match, compared ignoring case; when empty, every enumerated issue is written
        /// to.
        /// </summary>
        [ScriptAlias("Status")]
        public string StatusFilter { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // Builds the summary from raw configuration values, not the bound properties; with no
            // status configured, the first line reads "Comment on all issues".
            return new ExtendedRichDescription(
                new RichDescription("Comment on ", new Hilite(Util.CoalesceStr(config["StatusFilter"], "all")), " issues"),
                new RichDescription("with text ", new Hilite((string)config["CommentText"])));
        }

        protected override void ExecuteForBuildMaster(IOperationExecutionContext context)
        {
        }
        protected override void ExecuteForConnection(IssueTrackerConnectionBase connection, IssueTrackerConnectionContext connectionContext, IOperationExecutionContext context)
        {
            var commenter = connection as IIssueCommenter;
            // A connection lacking the capability is reported as a logged error rather than an
            // exception, so the operation ends without touching any issue.
            if (commenter == null)
            {
                this.LogError("The application issue tracker does not support adding issue comments.");
                return;
            }

            var issues = connection.EnumerateIssues(connectionContext);
            // A null, empty or whitespace-only filter leaves all issues in place here, whereas the
            // legacy route below skips filtering only for null or empty.
            if (!string.IsNullOrWhiteSpace(this.StatusFilter))
                issues = issues.Where(i => string.Equals(i.Status, this.StatusFilter, System.StringComparison.OrdinalIgnoreCase));

            this.LogInformation("Adding comment \"{0}\" to issues with {1} status for release {2}...", this.CommentText, Util.CoalesceStr(this.StatusFilter, "any"), context.ReleaseNumber);
            int count = 0;

            // The Where filter is lazy, so issues are enumerated and matched while this loop runs;
            // the count includes only issues whose AddComment call returned.
            foreach (var issue in issues)
            {
                this.LogDebug($"Adding comment to issue {issue.Id}...");
                commenter.AddComment(connectionContext, issue.Id, this.CommentText);
                count++;
            }

            this.LogInformation($"Comment added to {count} issues.");
        }
        protected override void ExecuteForLegacyProvider(IssueTrackingProviderBase provider, IOperationExecutionContext context)
        {
            var updatingProvider = provider as IUpdatingProvider;
            // Both a missing interface and a provider that reports it cannot append descriptions
            // end the operation with a logged error.
            if (updatingProvider == null || !updatingProvider.CanAppendIssueDescriptions)
            {
                this.LogError("The application issue tracker does not support updating issues.");
                return;
            }

            // Providers that can filter by the full execution context are given it; all others are
            // asked only by release number.
            IEnumerable<IssueTrackerIssue> issues = provider is IContextFilterable
                ? ((IContextFilterable)provider).GetIssues(context)
                : provider.GetIssues(context.ReleaseNumber);
            if (!string.IsNullOrEmpty(this.StatusFilter))
                issues = issues.Where(i => string.Equals(i.IssueStatus, this.StatusFilter, System.StringComparison.OrdinalIgnoreCase));

            this.LogInformation("Appending description \"{0}\" to issues with \"{1}\" status for release {2}...", this.CommentText, Util.CoalesceStr(this.StatusFilter, "any"), context.ReleaseNumber);
            int count = 0;

            foreach (var issue in issues)
            {
                this.LogDebug("Appending description to issue with ID {0}...", issue.IssueId);
                updatingProvider.AppendIssueDescription(issue.IssueId, this.CommentText);
                count++;
            }

            this.LogInformation("Description text appended to {0} issues.", count);
        }
    }
}
