// Stand-in for the server's issue-tracker connection base types that extensions derive from (Privobex.BuildMaster.Extensibility.IssueTrackerConnections).
using System.Collections.Generic;

namespace Privobex.BuildMaster.Extensibility.IssueTrackerConnections
{
    public interface IIssueTrackerIssue
    {
        string Id { get; }
        string Status { get; }
    }

    public sealed class IssueTrackerConnectionContext
    {
        public IssueTrackerConnectionContext(int? applicationId, string releaseNumber)
        {
            this.ApplicationId = applicationId;
            this.ReleaseNumber = releaseNumber;
        }

        public int? ApplicationId { get; }
        public string ReleaseNumber { get; }
    }

    public abstract class IssueTrackerConnectionBase : IExtensible
    {
        public abstract IEnumerable<IIssueTrackerIssue> EnumerateIssues(IssueTrackerConnectionContext context);
    }

    public interface IIssueCommenter
    {
        void AddComment(IssueTrackerConnectionContext context, string issueId, string commentText);
    }

    public interface IIssueCloser
    {
        void CloseAllIssues(IssueTrackerConnectionContext context);
    }
}
