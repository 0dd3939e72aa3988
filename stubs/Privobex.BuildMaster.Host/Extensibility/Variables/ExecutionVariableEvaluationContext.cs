// Stand-in for the server's evaluation of plan-script variables and functions in an execution (Privobex.BuildMaster.Extensibility.Variables).
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    public sealed class ExecutionVariableEvaluationContext : IVariableEvaluationContext
    {
        private static readonly string[] DirectoryVariables = { "WorkingDirectory", "CurrentDirectory", "SourceDirectory" };
        private readonly IOperationExecutionContext context;

        public ExecutionVariableEvaluationContext(IOperationExecutionContext context)
        {
            this.context = context;
        }

        public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName)
        {
            var variable = this.context.ExecuterContext?.TryGetVariable(variableName);
            if (variable != null)
                return variable.GetValue();

            if (DirectoryVariables.Contains(variableName.Name, StringComparer.OrdinalIgnoreCase))
                return this.context.ResolvePath(null);

            return this.TryEvaluateFunction(variableName, new RuntimeValue[0]);
        }

        public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments)
        {
            var function = ExtensionsManager.GetComponentsByProperties<VariableFunctionPropertiesAttribute>()
                .FirstOrDefault(f => string.Equals(f.Name, functionName.Name, StringComparison.OrdinalIgnoreCase));
            if (function == null)
                return null;

            var instance = (VariableFunctionBase)Activator.CreateInstance(function.ComponentType);
            return instance.Evaluate((IGenericBuildMasterContext)this.context, arguments.Select(a => a.AsString()).ToList());
        }
    }
}
