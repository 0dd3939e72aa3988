/*
 * Translates stored predicate objects into execution-engine predicates. ConvertPredicate picks the
 * Convert overload that matches the runtime type, and group predicates recurse back through
 * ConvertPredicate for each child. Most leaf predicates become a TruePredicate or equality test
 * over a variable-function expression built by FormatFunction. Flag properties decide whether that
 * expression is wrapped in a NotPredicate.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.BuildMaster.Extensibility.VariableFunctions._FromPredicates;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Shims
{
    internal static class PredicateImporter
    {
        public static Predicate ConvertPredicate(PredicateBase predicate)
        {
            // The dynamic cast makes overload resolution use the runtime type. A type with no
            // matching overload fails at run time with a binder error.
            return Convert((dynamic)predicate);
        }

        private static Predicate Convert(AndGroupPredicate predicate)
        {
            // A group with one child collapses to that child instead of a one-element And.
            if (predicate.Predicates.Length == 1)
                return ConvertPredicate(predicate.Predicates[0]);

            return new AndPredicate(predicate.Predicates.Select(p => ConvertPredicate(p)));
        }
        private static Predicate Convert(OrGroupPredicate predicate)
        {
            if (predicate.Predicates.Length == 1)
                return ConvertPredicate(predicate.Predicates[0]);

            return new OrPredicate(predicate.Predicates.Select(p => ConvertPredicate(p)));
        }
        private static Predicate Convert(NotGroupPredicate predicate)
        {
            // Not over several children becomes Not(Or(...)), which is true only when no child is
            // true.
            if (predicate.Predicates.Length == 1)
                return new NotPredicate(ConvertPredicate(predicate.Predicates[0]));

            return new NotPredicate(new OrPredicate(predicate.Predicates.Select(p => ConvertPredicate(p))));
        }
        private static Predicate Convert(ContingentPromotionPredicate predicate)
        {
            var truePredicate = new TruePredicate(FormatFunction<ContingentPromotionVariableFunction>());
            // The flag is a positive test, so the function result is negated only when the flag is
            // false.
            if (predicate.TrueOnContingent)
                return truePredicate;
            else
                return new NotPredicate(truePredicate);
        }
        private static Predicate Convert(DeployablePredicate predicate)
        {
            // Compares the deployable status function with the name that DataDomain gives the
            // inclusion type.
            return new EqualityPredicate(FormatFunction<DeployableStatusVariableFunction>(), DataDomain<Data.Domains.DeployableInclusionTypes>.GetName(predicate.DeployableInclusionType));
        }
        private static Predicate Convert(ReExecutionPredicate predicate)
        {
            var truePredicate = new TruePredicate(FormatFunction<IsReexecutionVariableFunction>());
            // The flag here is a negative, so true means the function result is negated.
            if (predicate.IsNotReexecution)
                return new NotPredicate(truePredicate);
            else
                return truePredicate;
        }
        private static Predicate Convert(ReleaseNumberPredicate predicate)
        {
            // The operator becomes the first function argument. For example, LessThan with release
            // "1.2" gives the arguments "<" and "1.2", formatted as "(<, 1.2)".
            var functionName = Util.Switch<ReleaseNumberPredicateMode, string>(predicate.ComparisonMode)
                .Case(ReleaseNumberPredicateMode.Equals, "==")
                .Case(ReleaseNumberPredicateMode.NotEquals, "!=")
                .Case(ReleaseNumberPredicateMode.LessThan, "<")
                .Case(ReleaseNumberPredicateMode.GreaterThan, ">")
                .Case(ReleaseNumberPredicateMode.LessThanOrEqual, "<=")
                .Case(ReleaseNumberPredicateMode.GreaterThanOrEqual, ">=")
                .End();

            return new TruePredicate(FormatFunction<CompareReleaseSequenceVariableFunction>(functionName, predicate.ReleaseNumber));
        }
        private static Predicate Convert(RollbackPredicate predicate)
        {
            var truePredicate = new TruePredicate(FormatFunction<IsRollbackVariableFunction>());
            if (predicate.TrueOnRollback)
                return truePredicate;
            else
                return new NotPredicate(truePredicate);
        }
        private static Predicate Convert(VariablePredicate predicate)
        {
            // A variable named "Env" is referenced as "${Env}".
            var varValue = "${" + predicate.VariableName + "}";

            switch (predicate.MatchMode)
            {
                case VariablePredicateMatchMode.Equals:
                    return new EqualityPredicate(varValue, predicate.VariableValue);
                case VariablePredicateMatchMode.NotEquals:
                    return new InequalityPredicate(varValue, predicate.VariableValue);
                case VariablePredicateMatchMode.NotEmpty:
                    // NotEmpty and Empty compare the variable's value with an empty string.
                    return new InequalityPredicate(varValue, string.Empty);
                case VariablePredicateMatchMode.Empty:
                    return new EqualityPredicate(varValue, string.Empty);
                case VariablePredicateMatchMode.Regex:
                    return new TruePredicate(FormatFunction<MatchesRegexVariableFunction>(varValue, predicate.VariableValue));
                default:
                    // Any match mode not listed above throws.
                    throw new InvalidOperationException();
            }
        }
        private static Predicate Convert(WorkflowPredicate predicate)
        {
            // Both sides go through $ToLower, so workflow names match regardless of case.
            return new EqualityPredicate($"$ToLower({FormatFunction<WorkflowNameVariableFunction>()})", $"$ToLower({predicate.WorkflowName})");
        }

        private static string FormatFunction<TFunction>(params string[] args) where TFunction : VariableFunctionBase
        {
            // The name comes from the function type's VariableFunctionPropertiesAttribute and is
            // formatted as a scalar runtime variable name.
            var functionName = new RuntimeVariableName(typeof(TFunction).GetCustomAttribute<VariableFunctionPropertiesAttribute>().Name, RuntimeValueType.Scalar).ToString();

            if (args.Length == 0)
                return functionName;

            var argString = "(" + string.Join(", ", args) + ")";

            // Arguments go just before a trailing "}". A name such as "${Fn}" with arguments "a"
            // and "b" becomes "${Fn(a, b)}"; any other name has "(a, b)" appended.
            if (functionName.EndsWith("}"))
            {
                // if the variable name contains # of releases or such, the format is different
                return functionName.Insert(functionName.Length - 1, argString);
            }

            return functionName + argString;
        }
    }
}
