/*
 * Converts two legacy issue-tracking steps. Appending text to issue descriptions becomes an
 * add-comment operation carrying the converted text and status filter. Closing issues maps to a
 * bare close operation.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Extensibility.Actions.IssueTracking;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Shims.Operations.IssueTracking;

namespace Privobex.BuildMaster.Shims.ActionConverters
{
    internal static class IssueTracking
    {
        public sealed class AddIssueComment : IActionOperationConverter<AppendIssueDescriptionAction, AddIssueCommentOperation>
        {
            public ConvertedOperation<AddIssueCommentOperation> ConvertActionToOperation(AppendIssueDescriptionAction action, IActionConverterContext context)
            {               
                return new AddIssueCommentOperation
                {
                    CommentText = context.ConvertLegacyExpression(action.TextToAppend),
                    StatusFilter = context.ConvertLegacyExpression(action.StatusFilter)
                };
            }
        }

        public sealed class CloseIssues : IActionOperationConverter<CloseIssuesAction, CloseIssuesOperation>
        {
            public ConvertedOperation<CloseIssuesOperation> ConvertActionToOperation(CloseIssuesAction action, IActionConverterContext context)
            {
                // Nothing is read from the action, so none of its settings carry over, and the
                // operation holds only the values its constructor gives it.
                return new CloseIssuesOperation();
            }
        }
    }
}
