/*
 * Adapts a BuildMasterExecutionContext to the contexts that legacy actions expect. Most properties
 * read straight through to the wrapped context. Variables and the numeric release number come from
 * stored procedures. Each is loaded lazily on first access and then cached for the life of the
 * object. Initialize and Cleanup do nothing here and exist as hooks for derived contexts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.StoredProcedures;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal class LegacyActionExecutionContext : IActionExecutionContext, IGenericBuildMasterContext
    {
        protected readonly BuildMasterExecutionContext context;
        /// <summary>
        /// Lazy with the default mode runs GetVariables at most once, even with concurrent readers,
        /// and later edits to the returned dictionary persist.
        /// </summary>
        private readonly Lazy<Dictionary<string, string>> variables;
        private readonly Lazy<long> numericReleaseNumber;

        public LegacyActionExecutionContext(BuildMasterExecutionContext context)
        {
            this.context = context;
            this.CancellationToken = new LegacyActionCancellationToken(context.CancellationToken);
            this.variables = new Lazy<Dictionary<string, string>>(this.GetVariables);
            this.numericReleaseNumber = new Lazy<long>(this.GetNumericReleaseNumber);
        }

        public IActionCancellationToken CancellationToken { get; }
        public int? ApplicationGroupId => this.context.ApplicationGroupId;
        public int ApplicationId => this.context.ApplicationId;
        public string BuildNumber => this.context.BuildNumber;
        public int? DeployableId => this.context.DeployableId;
        /// <summary>
        /// This interface needs a non-null value, so a missing environment becomes 0. The explicit
        /// IGenericBuildMasterContext version below keeps the null.
        /// </summary>
        public int EnvironmentId => this.context.EnvironmentId ?? 0;
        public int ExecutionId => this.context.ExecutionId;
        /// <summary>
        /// No execution plan action applies here, so this is fixed at 0.
        /// </summary>
        public int ExecutionPlanActionId => 0;
        public long NumericReleaseNumber => this.numericReleaseNumber.Value;
        public string ReleaseNumber => this.context.ReleaseNumber;
        public int? ServerId => this.context.ServerId;
        public int? WorkflowId => this.context.WorkflowId;
        public IDictionary<string, string> Variables => this.variables.Value;
        int? IGenericBuildMasterContext.ApplicationId => this.context.ApplicationId;
        int? IGenericBuildMasterContext.EnvironmentId => this.context.EnvironmentId;
        int? IGenericBuildMasterContext.ExecutionId => this.context.ExecutionId;

        public virtual void Initialize()
        {
        }

        public virtual void Cleanup()
        {
        }

        private Dictionary<string, string> GetVariables()
        {
            var vars = StoredProcs.Variables_GetVariableValues(
                this.EnvironmentId,
                this.ServerId,
                this.ApplicationGroupId,
                this.ApplicationId,
                this.DeployableId,
                this.ReleaseNumber,
                this.BuildNumber,
                this.ExecutionId
            ).Enumerate();

            // Keys compare case-insensitively, so "Path" and "PATH" share one entry and the later
            // write wins.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in vars)
                dict[v.Variable_Name] = v.Value_Text;

            // Execution variables are written after the stored values, so a scalar with the same
            // name replaces the stored one.
            if (this.context.ExecuterContext != null)
            {
                foreach (var v in this.context.ExecuterContext.GetExecutionVariables())
                {
                    // Only scalar runtime values are copied, converted to strings. Other value
                    // types are skipped.
                    if (v.Name.Type == ExecutionEngine.RuntimeValueType.Scalar)
                        dict[v.Name.Name] = v.GetValue().AsString();
                }
            }

            return dict;
        }

        private long GetNumericReleaseNumber()
        {
            // The null-conditional chain returns 0 in several cases: no result, no extended rows,
            // or an empty row set. Otherwise it takes the first row's Release_Sequence.
            return StoredProcs.Releases_GetRelease(this.ApplicationId, this.ReleaseNumber).Execute()?.Releases_Extended?.FirstOrDefault()?.Release_Sequence ?? 0;
        }
    }
}
