// Stand-in for the server's mapping of a step's arguments onto an operation's properties (Privobex.BuildMaster.Properties).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Properties
{
    public static class ScriptPropertyMapper
    {
        public static void SetProperties(object target, IReadOnlyDictionary<string, string> arguments, string defaultArgument, IOperationExecutionContext context)
        {
            var evaluationContext = new ExecutionVariableEvaluationContext(context);
            var defaultProperty = target.GetType().GetCustomAttribute<DefaultPropertyAttribute>()?.Name;

            foreach (var property in target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite))
            {
                var text = property.Name == defaultProperty ? defaultArgument : null;
                foreach (var alias in property.GetCustomAttributes<ScriptAliasAttribute>())
                {
                    var match = arguments.FirstOrDefault(a => OtterScriptSymbolComparer.Instance.Equals(a.Key, alias.Alias));
                    text = text ?? match.Value;
                }

                text = text ?? property.GetCustomAttribute<DefaultValueAttribute>()?.Value as string;
                if (text == null)
                    continue;

                var value = ProcessedString.Parse(text).Evaluate(evaluationContext);
                property.SetValue(target, ConvertValue(value, property.PropertyType));
            }
        }

        private static object ConvertValue(RuntimeValue value, Type type)
        {
            if (type == typeof(string))
                return value.AsString();
            if (type == typeof(string[]) || type == typeof(IEnumerable<string>))
                return value.AsEnumerable().Select(v => v.AsString()).ToArray();

            var underlying = Nullable.GetUnderlyingType(type) ?? type;
            if (underlying.IsEnum)
                return Enum.Parse(underlying, value.AsString(), true);

            return TypeDescriptor.GetConverter(underlying).ConvertFromInvariantString(value.AsString());
        }
    }
}
