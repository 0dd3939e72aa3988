/*
 * Turns a converted operation into a script call named by the ScriptAliasAttribute on its
 * operation type. The call carries the operation's named arguments and, when the operation has a
 * default argument, that argument as its single positional one.
 */
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Shims
{
    internal static class OperationFormatter
    {
        public static ActionStatement GetOperationStatement(IConvertedOperation config)
        {
            string alias = config.OperationType.GetCustomAttribute<ScriptAliasAttribute>().Alias;

            if (config.DefaultArgument == null)
            {
                return new ActionStatement(alias, config.GetNamedArguments());
            }
            else
            {
                return new ActionStatement(
                    alias,
                    config.GetNamedArguments(),
                    new[] { config.DefaultArgument }
                );
            }
        }
    }
}
