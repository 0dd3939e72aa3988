/*
 * Turns a stored deployment plan into a script statement tree. ImportPlan makes a new importer for
 * each call. It reads the plan's groups and actions from one stored-procedure result set, then has
 * ImportActionGroup wrap each group's actions in context, predicate and execution-directive
 * statements. The importer is also the ILogger handed to ActionImporter, so messages are collected
 * and returned with the script. The inAsyncContext flag carries over from one group to the next,
 * so groups must be imported in sequence order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.PrivobexLib;
using Util = Privobex.PrivobexLib.Util;

namespace Privobex.BuildMaster.Shims
{
    /// <summary>
    /// Importer of a plan into a new BuildMaster 5 script.
    /// </summary>
    public sealed class PlanImporter : ILogger
    {
        /// <summary>
        /// Set when a parallel group is emitted. Cleared, with an await yielded, by the next
        /// non-parallel group.
        /// </summary>
        private bool inAsyncContext;
        private List<IMessage> logMessages = new List<IMessage>();

        private PlanImporter() { }

        event EventHandler<LogMessageEventArgs> ILogger.MessageLogged
        {
            // needs to throw otherwise the defaults are bogus!
            add { throw new NotSupportedException(); }
            remove { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Imports a plan as a script source.
        /// </summary>
        /// <param name="planId">The plan to import.</param>
        /// <returns>The script source corresponding to the plan.</returns>
        public static ImportedPlan ImportPlan(int planId)
        {
            // A fresh instance keeps the async flag and message list of one import apart from any
            // other.
            var importer = new PlanImporter();
            return new ImportedPlan(importer.ImportPlanInternal(planId), importer.logMessages);
        }

        private ScopedStatementBlock ImportPlanInternal(int planId)
        {
            var resultSet = StoredProcs.Plans_GetDeploymentPlan(planId, null).Execute();

            // The group join keeps groups that have no actions; they get an empty action sequence.
            var groups = from g in resultSet.DeploymentPlanActionGroups_Extended
                         join a in resultSet.ActionGroupActions_Extended on g.ActionGroup_Id equals a.ActionGroup_Id into actions
                         orderby g.DeploymentPlanActionGroup_Sequence
                         select new { Group = g, Actions = from a in actions orderby a.Action_Sequence select a };

            var statements = new List<Statement>();

            // AddRange enumerates the iterator at once, so inAsyncContext changes in group
            // sequence order.
            foreach (var data in groups)
                statements.AddRange(this.ImportActionGroup(data.Group, data.Actions));

            return new ScopedStatementBlock(statements);
        }
        /// <summary>
        /// Wrappers nest from the inside out: predicate, server, deployable, inactive, then
        /// parallel. For example, a group with a predicate, a server and a deployable becomes
        /// deployable { server { predicate { actions } } }.
        /// </summary>
        private IEnumerable<Statement> ImportActionGroup(DeploymentPlanActionGroups_Extended group, IEnumerable<ActionGroupActions_Extended> actions)
        {
            var statements = new List<Statement>();

            foreach (var a in actions)
            {
                var statement = ActionImporter.ImportAction(a, group, this);

                // An action aimed at a server other than its group's gets its own server context,
                // named by Util.CoalesceStr over the server name and the variable name.
                if (a.Server_Id != null && a.Server_Id != group.Server_Id)
                    statement = new SetContextStatement("server", Util.CoalesceStr(a.Server_Name, a.Server_Variable_Name), new ScopedStatementBlock(new[] { statement }));

                // An inactive action stays in the script but sits under a predicate of the literal
                // "false".
                if (!(bool)(YNIndicator)a.Active_Indicator)
                    statement = new PredicateStatement(new TruePredicate("false"), new ScopedStatementBlock(new[] { statement }));

                statements.Add(statement);
            }

            var block = new ScopedStatementBlock(statements);
            // Stays null until a wrapper applies. Each later wrapper takes either the raw block or
            // the previous wrapper put inside a new block.
            Statement groupStatement = null;

            if (!string.IsNullOrWhiteSpace(group.Predicate_Configuration))
            {
                var predicate = PredicateImporter.ConvertPredicate((PredicateBase)Util.Persistence.DeserializeFromPersistedObjectXml(group.Predicate_Configuration));
                groupStatement = new PredicateStatement(predicate, block);
            }

            if (group.Server_Id != null || !string.IsNullOrEmpty(group.Server_Variable_Name))
            {
                groupStatement = new SetContextStatement(
                    "server",
                    Util.CoalesceStr(group.Server_Name, group.Server_Variable_Name),
                    groupStatement == null ? block : new ScopedStatementBlock(new[] { groupStatement })
                );
            }

            // A referenced application is prefixed with "::". For example, application "Web" with
            // deployable "Site" gives "Web::Site".
            if (!string.IsNullOrEmpty(group.Deployable_Name))
            {
                var deployableName = group.Deployable_Name;
                if (!string.IsNullOrWhiteSpace(group.Referenced_Application_Name))
                    deployableName = group.Referenced_Application_Name + "::" + deployableName;

                groupStatement = new SetContextStatement(
                    "deployable",
                    deployableName,
                    groupStatement == null ? block : new ScopedStatementBlock(new[] { groupStatement })
                );
            }

            if ((bool)(YNIndicator)group.Active_Indicator)
            {
                // With no wrapper, an anonymous block still gives the group one statement that can
                // carry a Description.
                groupStatement = groupStatement ?? new AnonymousBlockStatement(block);
            }
            else
            {
                groupStatement = new PredicateStatement(
                    new TruePredicate("false"),
                    groupStatement == null ? block : new ScopedStatementBlock(new[] { groupStatement })
                );
            }

            // Either part may be empty. A name "Build" with no description gives "Build" followed
            // by a newline.
            if (!string.IsNullOrWhiteSpace(group.ActionGroup_Name) || !string.IsNullOrWhiteSpace(group.ActionGroup_Description))
                groupStatement.Description = group.ActionGroup_Name + Environment.NewLine + group.ActionGroup_Description;

            // The flag stays set across consecutive parallel groups, so only one await is yielded
            // before a later non-parallel group.
            if ((bool)(YNIndicator)group.Parallel_Indicator)
            {
                this.inAsyncContext = true;
                groupStatement = new ExecutionDirectiveStatement(new ScopedStatementBlock(new[] { groupStatement }), true);
            }
            else if (this.inAsyncContext)
            {
                this.inAsyncContext = false;
                yield return new AwaitStatement();
            }

            yield return groupStatement;
        }
        /// <summary>
        /// Stores each message with its level. ImportPlan returns them in ImportedPlan.
        /// </summary>
        void ILogger.Log(MessageLevel logLevel, string message)
        {
            this.logMessages.Add(new ImportedPlan.LogMessage(logLevel, message));
        }
    }
}
