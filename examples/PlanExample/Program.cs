// Plays the deployment server's part: loads the stand-in database, imports a legacy plan through the shims and, given an execution, runs it.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Shims;
using Privobex.BuildMaster.Shims.PlanExecuter;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Examples
{
    public static class Program
    {
        /// <summary>
        /// With only a data file and a plan id, the plan is imported and its script and import log
        /// are printed. A third argument also saves that script to the plan, runs the given
        /// execution, and prints its log tree and final status. Missing arguments return exit code
        /// 2.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: PlanExample <data.xml> <planId> [executionId]");
                return 2;
            }

            // Set only when absent, to a new randomly named folder under the temp path.
            if (Environment.GetEnvironmentVariable("BM_ArtifactsBasePath") == null)
                Environment.SetEnvironmentVariable("BM_ArtifactsBasePath", Path.Combine(Path.GetTempPath(), "bm-artifacts-" + Path.GetRandomFileName()));

            StoredProcs.Load(args[0]);
            int planId = int.Parse(args[1]);
            var shims = new ShimFactory();

            var plan = (ImportedPlan)shims.ImportDeploymentPlan(planId);
            Console.WriteLine(plan.Script);
            foreach (var message in plan.Log)
                Console.WriteLine($"{message.Level}: {message.Message}");

            if (args.Length < 3)
                return 0;

            // The imported script is stored on the plan as UTF-8 bytes before the executer for the
            // execution is created.
            StoredProcs.Plans_UpdateOtterScript(planId, Encoding.UTF8.GetBytes(plan.Script)).Execute();
            int executionId = int.Parse(args[2]);
            var execution = StoredProcs.Builds_GetExecution(executionId).Enumerate().First();
            await ((DeploymentPlanExecuter)shims.CreateExecuter(execution)).ExecuteAsync();

            // Scopes and entries for this execution are fetched once into lists, which PrintScope
            // then filters in memory.
            var scopes = StoredProcs.Table<ExecutionLogScopes>().Where(s => s.Execution_Id == executionId).ToList();
            var entries = StoredProcs.Table<ExecutionLogEntries>().Where(e => e.Execution_Id == executionId).ToList();
            Console.WriteLine();
            PrintScope(scopes, entries, null, 0);

            // The execution row is read again because the one fetched earlier predates the run.
            var status = StoredProcs.Builds_GetExecution(executionId).Enumerate().First().ExecutionStatus_Code;
            Console.WriteLine("Execution status: " + status);
            return 0;
        }

        /// <summary>
        /// Prints scopes recursively, starting from those with no parent, and orders scopes and
        /// entries by sequence number. Each depth is indented two more spaces and its entries two
        /// beyond that, so at depth 1 a scope name gets 2 spaces and its entries 4.
        /// </summary>
        private static void PrintScope(System.Collections.Generic.List<ExecutionLogScopes> scopes, System.Collections.Generic.List<ExecutionLogEntries> entries, int? parent, int depth)
        {
            foreach (var scope in scopes.Where(s => s.Parent_Scope_Sequence == parent).OrderBy(s => s.Scope_Sequence))
            {
                var indent = new string(' ', depth * 2);
                Console.WriteLine($"{indent}[{scope.Scope_Name}]");
                foreach (var entry in entries.Where(e => e.Scope_Sequence == scope.Scope_Sequence).OrderBy(e => e.Entry_Sequence))
                    Console.WriteLine($"{indent}  {(MessageLevel)entry.LogEntry_Level}: {entry.LogEntry_Text}");

                PrintScope(scopes, entries, scope.Scope_Sequence, depth + 1);
            }
        }
    }

    /// <summary>
    /// A legacy action of the kind that extensions hand in: it has no converter, so it is imported as Execute-LegacyAction.
    /// </summary>
    public sealed class WriteFileAction : AgentBasedActionBase
    {
        public string FileName { get; set; }
        public string Text { get; set; }

        protected override void Execute()
        {
            // FileName is joined to the source directory, or replaces it when FileName is rooted;
            // an existing file is overwritten.
            var path = Path.Combine(this.Context.SourceDirectory, this.FileName);
            File.WriteAllText(path, this.Text);
            this.Log(MessageLevel.Information, "Wrote " + path);
        }
    }
}
