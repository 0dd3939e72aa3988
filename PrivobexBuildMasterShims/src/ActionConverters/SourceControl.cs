/*
 * Converts three legacy source-control steps (applying a label, getting labeled source and getting
 * the latest source) into operations that name their provider. Each converter resolves the
 * provider name the same way, then maps the paths, label and clear-target flag through
 * legacy-expression conversion. Unlike the database converters, these keep the resolved name in a
 * local and never write it back onto the action.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.SourceControl;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Shims.Operations.SourceControl;
using Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Shims.ActionConverters
{
    internal static class SourceControl
    {
        public sealed class ApplyLabel : IActionOperationConverter<ApplyLabelAction, ApplyLabelOperation>
        {
            public ConvertedOperation<ApplyLabelOperation> ConvertActionToOperation(ApplyLabelAction action, IActionConverterContext context)
            {
                string providerName;
                // A positive provider id takes precedence over any stored name and is looked up
                // through the stored procedure, where a missing row yields null. An id of zero or
                // less falls back to the action's ProviderName, which may itself be empty.
                if (action.ProviderId > 0)
                {
                    providerName = StoredProcs.Providers_GetProvider(action.ProviderId).Execute()?.Provider_Name;
                }
                else
                {
                    providerName = action.ProviderName;
                }

                return new ApplyLabelOperation
                {
                    ProviderName = context.ConvertLegacyExpression(providerName),
                    SourcePath = context.ConvertLegacyExpression(action.SourcePath),
                    UserDefinedLabel = context.ConvertLegacyExpression(action.UserDefinedLabel)
                };
            }
        }

        public sealed class GetLabeled : IActionOperationConverter<GetLabeledAction, GetLabeledOperation>
        {
            public ConvertedOperation<GetLabeledOperation> ConvertActionToOperation(GetLabeledAction action, IActionConverterContext context)
            {
                string providerName;
                if (action.ProviderId > 0)
                {
                    // Same resolution as ApplyLabel: a positive id wins over the stored
                    // ProviderName.
                    providerName = StoredProcs.Providers_GetProvider(action.ProviderId).Execute()?.Provider_Name;
                }
                else
                {
                    providerName = action.ProviderName;
                }

                return new GetLabeledOperation
                {
                    ProviderName = context.ConvertLegacyExpression(providerName),
                    SourcePath = context.ConvertLegacyExpression(action.SourcePath),
                    TargetPath = context.ConvertLegacyExpression(action.OverriddenTargetDirectory),
                    ClearTargetDirectory = action.ClearTargetDirectory,
                    UserDefinedLabel = context.ConvertLegacyExpression(action.UserDefinedLabel)
                };
            }
        }

        public sealed class GetLatest : IActionOperationConverter<GetLatestAction, GetLatestOperation>
        {
            public ConvertedOperation<GetLatestOperation> ConvertActionToOperation(GetLatestAction action, IActionConverterContext context)
            {
                string providerName;
                if (action.ProviderId > 0)
                {
                    providerName = StoredProcs.Providers_GetProvider(action.ProviderId).Execute()?.Provider_Name;
                }
                else
                {
                    providerName = action.ProviderName;
                }

                // Unlike GetLabeled, this operation sets no label, and its target path again comes
                // from the override with no default.
                return new GetLatestOperation
                {
                    ProviderName = context.ConvertLegacyExpression(providerName),
                    SourcePath = context.ConvertLegacyExpression(action.SourcePath),
                    TargetPath = context.ConvertLegacyExpression(action.OverriddenTargetDirectory),
                    ClearTargetDirectory = action.ClearTargetDirectory
                };
            }
        }
    }
}
