/*
 * Collects table rows as XML elements, whose attributes are the columns, and turns them into a
 * deployment run for tests. The constructor seeds one application, release, deployable, server,
 * build execution and plan, all with id 1, which the later methods hard-code. Group and Action
 * append action-group and action rows to plan 1, numbered from counters, so the order of the
 * fluent chain becomes execution order. Import loads every collected row into StoredProcs and
 * imports plan 1. RunAsync then runs execution 1 and reads back its status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Shims;
using Privobex.BuildMaster.Shims.PlanExecuter;
using Privobex.Serialization;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Privobex.BuildMaster.Shims.Tests
{
    /// <summary>
    /// Builds a stand-in database holding one plan, imports it and runs it the way the server does.
    /// </summary>
    internal sealed class Plans
    {
        /// <summary>
        /// Kept in insertion order; Action counts existing rows here to pick its sequence number.
        /// </summary>
        private readonly List<XElement> rows = new List<XElement>();
        /// <summary>
        /// Number of the most recent group; an Action called before any Group gets group 0.
        /// </summary>
        private int groupId;

        public Plans()
        {
            this.Row("Applications_Extended", "Application_Id", 1, "Application_Name", "App");
            this.Row("Releases_Extended", "Application_Id", 1, "Release_Number", "1.0", "Release_Sequence", 1, "Workflow_Name", "Standard");
            this.Row("ReleaseDeployables_Extended", "Application_Id", 1, "Release_Number", "1.0", "Deployable_Id", 5, "Deployable_Name", "Web");
            this.Row("Servers", "Server_Id", 1, "Server_Name", "Local");
            this.Row("BuildExecutions_Extended", "Execution_Id", 1, "Application_Id", 1, "Release_Number", "1.0", "Build_Number", "3", "Initial_DeploymentPlan_Id", 1);
            this.Row("DeploymentPlans", "DeploymentPlan_Id", 1, "Application_Id", 1);
        }

        /// <summary>
        /// Columns alternate name and value, so an odd count throws when reading columns[i + 1]. A
        /// repeated name overwrites the earlier value.
        /// </summary>
        public Plans Row(string table, params object[] columns)
        {
            var row = new XElement(table);
            for (int i = 0; i < columns.Length; i += 2)
                row.SetAttributeValue((string)columns[i], columns[i + 1]);
            this.rows.Add(row);
            return this;
        }

        public Plans Group(string name, params object[] columns)
        {
            // Incremented before use, so the first group is 1, and its sequence and id are always
            // equal.
            this.groupId++;
            // Caller columns come after the defaults, so a repeated name overrides a default.
            return this.Row("DeploymentPlanActionGroups_Extended", new object[] { "DeploymentPlan_Id", 1, "DeploymentPlanActionGroup_Sequence", this.groupId, "ActionGroup_Id", this.groupId, "ActionGroup_Name", name }.Concat(columns).ToArray());
        }

        public Plans Action(object action, params object[] columns)
        {
            // A string is stored as already-serialized configuration; any other object is
            // serialized.
            var config = action as string ?? PersistedObject.Serialize(action);
            // The sequence is the number of actions already in the current group plus one. For
            // example, the second action in group 1 gets 2.
            var sequence = this.rows.Count(r => r.Name == "ActionGroupActions_Extended" && (int)r.Attribute("ActionGroup_Id") == this.groupId) + 1;
            return this.Row("ActionGroupActions_Extended", new object[] { "ActionGroup_Id", this.groupId, "Action_Sequence", sequence, "Action_Configuration", config }.Concat(columns).ToArray());
        }

        public ImportedPlan Import()
        {
            // Rows are loaded only here, so rows added anywhere in the chain before RunAsync are
            // included.
            StoredProcs.Load(new XDocument(new XElement("Data", this.rows)));
            return (ImportedPlan)new ShimFactory().ImportDeploymentPlan(1);
        }

        public async Task<string> RunAsync(Action<DeploymentPlanExecuter> setup = null, string script = null)
        {
            var plan = this.Import();
            // Without a script argument, the imported plan's own script is written back for plan
            // 1.
            StoredProcs.Plans_UpdateOtterScript(1, Encoding.UTF8.GetBytes(script ?? plan.Script)).Execute();
            var executer = (DeploymentPlanExecuter)new ShimFactory().CreateExecuter(StoredProcs.Builds_GetExecution(1).Enumerate().First());
            // Runs after the executer exists but before execution, so tests can edit tables or
            // keep the executer to cancel it.
            setup?.Invoke(executer);
            await executer.ExecuteAsync();
            // Re-read from StoredProcs, because the execution row is updated by the run.
            return StoredProcs.Builds_GetExecution(1).Enumerate().First().ExecutionStatus_Code;
        }

        /// <summary>
        /// All scope names, in brackets, come before all entry texts. This serves substring checks
        /// only, not ordering.
        /// </summary>
        public static string Log => string.Join("\n", StoredProcs.Table<ExecutionLogScopes>().Select(s => "[" + s.Scope_Name + "]").Concat(StoredProcs.Table<ExecutionLogEntries>().Select(e => e.LogEntry_Text)));
    }
}
