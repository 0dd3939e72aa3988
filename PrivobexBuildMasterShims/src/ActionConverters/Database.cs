/*
 * Converts three legacy database steps (backup, packaging change scripts and running change
 * scripts) into new operation objects. Each converter reads the action's settings and passes the
 * text fields through the context's legacy-expression conversion. The backup and execution
 * converters share one rule: when the action has no provider name, they look it up by provider id
 * through a stored procedure and write it back onto the action before mapping. Each method returns
 * the operation object directly, so it is converted implicitly into the declared
 * ConvertedOperation result.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Shims.Operations.Database;
using Privobex.IO;
using Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Shims.ActionConverters
{
    internal static class Database
    {
        public sealed class BackupDatabase : IActionOperationConverter<BackupDatabaseAction, BackupDatabaseOperation>
        {
            public ConvertedOperation<BackupDatabaseOperation> ConvertActionToOperation(BackupDatabaseAction action, IActionConverterContext context)
            {
                // The lookup writes into the action itself, so the caller's action carries the
                // resolved name afterwards. If no provider row comes back, the null-conditional
                // leaves the name null instead of throwing.
                if (string.IsNullOrEmpty(action.ProviderName))
                    action.ProviderName = StoredProcs.Providers_GetProvider(action.ProviderId).Execute()?.Provider_Name;

                return new BackupDatabaseOperation
                {
                    ProviderName = context.ConvertLegacyExpression(action.ProviderName),
                    DatabaseName = context.ConvertLegacyExpression(action.DbName),
                    BackupPath = PathEx.Combine(Util.CoalesceStr(context.ConvertLegacyExpression(action.OverriddenSourceDirectory), "$CurrentDirectory"), context.ConvertLegacyExpression(action.BackupPath))
                };
            }
        }

        public sealed class PackageChangeScripts : IActionOperationConverter<PackageChangeScriptsAction, PackageChangeScriptsOperation>
        {           
            public ConvertedOperation<PackageChangeScriptsOperation> ConvertActionToOperation(PackageChangeScriptsAction action, IActionConverterContext context)
            {
                string executableName = null;

                // With a target-directory override, the executable is that directory joined with
                // the given name, which defaults to bmdbupdate.exe. Without an override, an empty
                // name becomes null and no default is applied.
                if (!string.IsNullOrEmpty(action.OverriddenTargetDirectory))
                    executableName = PathEx.Combine(action.OverriddenTargetDirectory, Util.CoalesceStr(action.ExecutableName, "bmdbupdate.exe"));
                else
                    executableName = action.ExecutableName.NullIf(string.Empty);

                return new PackageChangeScriptsOperation
                {
                    ProviderType = PrivobexLibExtensions.GetCustomAttribute<ProviderPropertiesAttribute>(System.Type.GetType(action.ProviderType)).Name,
                    ExecutableName = context.ConvertLegacyExpression(executableName),
                    ConnectionString = context.ConvertLegacyExpression(action.ConnectionString).NullIf(string.Empty),
                    AdditionalFilesPath = action.IncludeAdditionalScriptFiles ? Util.CoalesceStr(context.ConvertLegacyExpression(action.OverriddenSourceDirectory), "$CurrentDirectory") : null,
                    ClearTarget = string.IsNullOrEmpty(action.OverriddenTargetDirectory)
                };
            }
        }

        public sealed class ExecuteChangeScripts : IActionOperationConverter<ExecuteDatabaseChangeScriptsAction, ExecuteChangeScriptsOperation>
        {            
            public ConvertedOperation<ExecuteChangeScriptsOperation> ConvertActionToOperation(ExecuteDatabaseChangeScriptsAction action, IActionConverterContext context)
            {
                // Same provider-name fallback as the backup converter, also written back onto the
                // action.
                if (string.IsNullOrEmpty(action.ProviderName))
                    action.ProviderName = StoredProcs.Providers_GetProvider(action.ProviderId).Execute()?.Provider_Name;

                return new ExecuteChangeScriptsOperation
                {
                    ProviderName = context.ConvertLegacyExpression(action.ProviderName),
                    InitializeDatabase = action.InitializeDatabase
                };
            }
        }
    }
}
