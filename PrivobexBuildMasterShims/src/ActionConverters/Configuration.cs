/*
 * Converts the two legacy configuration file actions, deploy and export, into matching operations.
 * Each text field runs through context.ConvertLegacyExpression and is assigned to the operation
 * property of the same role. Unlike the artifact converters, empty strings reach the converter
 * unchanged, with no empty-to-null step. The new operation is returned directly through an
 * implicit conversion to ConvertedOperation.
 */
using Privobex.BuildMaster.Extensibility.Actions.Configuration;
using Privobex.BuildMaster.Extensibility.Operations;

namespace Privobex.BuildMaster.Shims.ActionConverters
{
    internal static class Configuration
    {
        public sealed class DeployConfigurationFile : IActionOperationConverter<DeployConfigurationFileAction, Operations.Configuration.DeployConfigurationFileOperation>
        {
            public ConvertedOperation<Operations.Configuration.DeployConfigurationFileOperation> ConvertActionToOperation(DeployConfigurationFileAction action, IActionConverterContext context)
            {
                // Both converters fill TargetDirectory from the action's
                // OverriddenSourceDirectory, and CustomFileName from the action field of the same
                // name.
                return new Operations.Configuration.DeployConfigurationFileOperation
                {
                    ConfigurationFileName = context.ConvertLegacyExpression(action.ConfigurationFileName),
                    InstanceName = context.ConvertLegacyExpression(action.InstanceName),
                    TargetDirectory = context.ConvertLegacyExpression(action.OverriddenSourceDirectory),
                    CustomFileName = context.ConvertLegacyExpression(action.CustomFileName)
                };
            }
        }

        public sealed class ExportConfigurationFile : IActionOperationConverter<ExportConfigurationFileAction, Operations.Configuration.ExportConfigurationFileOperation>
        {
            public ConvertedOperation<Operations.Configuration.ExportConfigurationFileOperation> ConvertActionToOperation(ExportConfigurationFileAction action, IActionConverterContext context)
            {
                // Field for field this is the same mapping as the deploy converter; only the
                // resulting operation type differs.
                return new Operations.Configuration.ExportConfigurationFileOperation
                {
                    ConfigurationFileName = context.ConvertLegacyExpression(action.ConfigurationFileName),
                    InstanceName = context.ConvertLegacyExpression(action.InstanceName),
                    TargetDirectory = context.ConvertLegacyExpression(action.OverriddenSourceDirectory),
                    CustomFileName = context.ConvertLegacyExpression(action.CustomFileName)
                };
            }
        }
    }
}
