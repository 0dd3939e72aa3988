/*
 * Converts legacy artifact actions into the newer artifact operations. Each converter copies the
 * action's settings onto a new operation, passing text fields through
 * context.ConvertLegacyExpression and copying the two deploy flags unchanged. The new operation
 * object is returned directly, so an implicit conversion to ConvertedOperation must exist.
 */
using Privobex.BuildMaster.Extensibility.Actions.Artifacts;
using Privobex.BuildMaster.Extensibility.Operations;

namespace Privobex.BuildMaster.Shims.ActionConverters
{
    internal static class Artifacts
    {
        public sealed class CreateArtifact : IActionOperationConverter<CreateArtifactAction, Operations.Artifacts.CreateArtifactOperation>
        {
            public ConvertedOperation<Operations.Artifacts.CreateArtifactOperation> ConvertActionToOperation(CreateArtifactAction action, IActionConverterContext context)
            {
                // An empty overridden source directory becomes null before conversion, so the
                // operation gets an unset directory rather than an empty string.
                return new Operations.Artifacts.CreateArtifactOperation
                {
                    ArtifactName = context.ConvertLegacyExpression(action.ArtifactName),
                    SourceDirectory = context.ConvertLegacyExpression(PrivobexLib.Util.NullIf(action.OverriddenSourceDirectory, string.Empty)),
                };
            }
        }

        public sealed class DeployArtifact : IActionOperationConverter<DeployArtifactAction, Operations.Artifacts.DeployArtifactOperation>
        {
            public ConvertedOperation<Operations.Artifacts.DeployArtifactOperation> ConvertActionToOperation(DeployArtifactAction action, IActionConverterContext context)
            {
                // The overridden target directory follows the same empty-to-null rule; the zip and
                // clear flags are plain booleans copied as they are.
                return new Operations.Artifacts.DeployArtifactOperation
                {
                    ArtifactName = context.ConvertLegacyExpression(action.ArtifactName),
                    TargetDirectory = context.ConvertLegacyExpression(PrivobexLib.Util.NullIf(action.OverriddenTargetDirectory, string.Empty)),
                    DeployAsZipFile = action.DeployAsZipFile,
                    DoNotClearTargetDirectory = action.DoNotClearTargetDirectory
                };
            }
        }
    }
}
