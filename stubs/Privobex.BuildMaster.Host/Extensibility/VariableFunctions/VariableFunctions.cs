// Stand-in for the server's variable functions that imported legacy predicates and expressions call (Privobex.BuildMaster.Extensibility.VariableFunctions).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class VariableFunctionPropertiesAttribute : ExtensionPropertiesAttribute
    {
        public VariableFunctionPropertiesAttribute(string name)
        {
            this.Name = name;
        }

        public string LegacyAlias { get; set; }
    }

    public abstract class VariableFunctionBase
    {
        public abstract string Evaluate(IGenericBuildMasterContext context, IList<string> arguments);

        protected static string Format(bool value) => value ? "true" : "false";

        protected static BuildExecutions_Extended GetExecution(IGenericBuildMasterContext context)
        {
            return context.ExecutionId == null ? null : StoredProcs.Builds_GetExecution(context.ExecutionId.Value).Enumerate().FirstOrDefault();
        }
    }

    [VariableFunctionProperties("ToLower")]
    public sealed class ToLowerVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => arguments.FirstOrDefault()?.ToLowerInvariant() ?? string.Empty;
    }

    [VariableFunctionProperties("ReleaseNumber", LegacyAlias = "RELNO")]
    public sealed class ReleaseNumberVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => context.ReleaseNumber ?? string.Empty;
    }

    [VariableFunctionProperties("BuildNumber", LegacyAlias = "BLDNO")]
    public sealed class BuildNumberVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => context.BuildNumber ?? string.Empty;
    }
}

namespace Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates
{
    [VariableFunctionProperties("IsContingentPromotion")]
    public sealed class ContingentPromotionVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => Format(GetExecution(context)?.ContingentPromotion_Indicator == true);
    }

    [VariableFunctionProperties("DeployableStatus")]
    public sealed class DeployableStatusVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments)
        {
            var deployable = StoredProcs.Releases_GetRelease(context.ApplicationId, context.ReleaseNumber).Execute()?.ReleaseDeployables_Extended
                ?.FirstOrDefault(d => d.Deployable_Id == context.DeployableId);
            return DataDomain<Data.Domains.DeployableInclusionTypes>.GetName(deployable?.InclusionType_Code ?? Data.Domains.DeployableInclusionTypes.NotIncluded);
        }
    }

    [VariableFunctionProperties("IsReexecution")]
    public sealed class IsReexecutionVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => Format(GetExecution(context)?.Reexecution_Indicator == true);
    }

    [VariableFunctionProperties("IsRollback")]
    public sealed class IsRollbackVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => Format(GetExecution(context)?.Rollback_Indicator == true);
    }

    [VariableFunctionProperties("WorkflowName")]
    public sealed class WorkflowNameVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => GetExecution(context)?.Workflow_Name ?? string.Empty;
    }

    [VariableFunctionProperties("MatchesRegex")]
    public sealed class MatchesRegexVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments) => Format(Regex.IsMatch(arguments[0] ?? string.Empty, arguments[1]));
    }

    [VariableFunctionProperties("CompareReleaseSequence")]
    public sealed class CompareReleaseSequenceVariableFunction : VariableFunctionBase
    {
        public override string Evaluate(IGenericBuildMasterContext context, IList<string> arguments)
        {
            long current = GetSequence(context, context.ReleaseNumber);
            long other = GetSequence(context, arguments[1]);
            switch (arguments[0])
            {
                case "==": return Format(current == other);
                case "!=": return Format(current != other);
                case "<": return Format(current < other);
                case ">": return Format(current > other);
                case "<=": return Format(current <= other);
                case ">=": return Format(current >= other);
                default: throw new ArgumentException("Invalid comparison: " + arguments[0]);
            }
        }

        private static long GetSequence(IGenericBuildMasterContext context, string releaseNumber)
        {
            var release = StoredProcs.Releases_GetRelease(context.ApplicationId, releaseNumber).Execute()?.Releases_Extended?.FirstOrDefault()
                ?? throw new InvalidOperationException("Unknown release: " + releaseNumber);
            return release.Release_Sequence;
        }
    }
}
