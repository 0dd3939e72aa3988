// Stand-in for the server's legacy action-group predicates, as persisted settings that the importer converts (Privobex.BuildMaster.Extensibility.Predicates).
namespace Privobex.BuildMaster.Extensibility.Predicates
{
    public enum ReleaseNumberPredicateMode
    {
        Equals,
        NotEquals,
        LessThan,
        GreaterThan,
        LessThanOrEqual,
        GreaterThanOrEqual
    }

    public enum VariablePredicateMatchMode
    {
        Equals,
        NotEquals,
        Empty,
        NotEmpty,
        Regex
    }

    public abstract class PredicateBase
    {
    }

    public abstract class GroupPredicateBase : PredicateBase
    {
        public PredicateBase[] Predicates { get; set; }
    }

    public sealed class AndGroupPredicate : GroupPredicateBase
    {
    }

    public sealed class OrGroupPredicate : GroupPredicateBase
    {
    }

    public sealed class NotGroupPredicate : GroupPredicateBase
    {
    }

    public sealed class ContingentPromotionPredicate : PredicateBase
    {
        public bool TrueOnContingent { get; set; }
    }

    public sealed class DeployablePredicate : PredicateBase
    {
        public string DeployableInclusionType { get; set; }
    }

    public sealed class ReExecutionPredicate : PredicateBase
    {
        public bool IsNotReexecution { get; set; }
    }

    public sealed class ReleaseNumberPredicate : PredicateBase
    {
        public ReleaseNumberPredicateMode ComparisonMode { get; set; }
        public string ReleaseNumber { get; set; }
    }

    public sealed class RollbackPredicate : PredicateBase
    {
        public bool TrueOnRollback { get; set; }
    }

    public sealed class VariablePredicate : PredicateBase
    {
        public string VariableName { get; set; }
        public string VariableValue { get; set; }
        public VariablePredicateMatchMode MatchMode { get; set; }
    }

    public sealed class WorkflowPredicate : PredicateBase
    {
        public string WorkflowName { get; set; }
    }
}
