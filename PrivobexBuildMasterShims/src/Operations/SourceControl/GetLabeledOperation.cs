/*
 * Fetches the labeled version of a repository path into a directory on the agent, optionally
 * emptying that directory first. The provider from the base class must support labeling; otherwise
 * an error is logged and nothing on disk changes. Clearing uses the agent's file operations
 * service, and the provider writes into the same resolved target path.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.SourceControl
{
    [ScriptAlias("Get-Labeled-Source")]
    [OperationProperties("Get Labeled", "Gets the version of code from a repository with the specified label.")]
    [Tag("source-control")]
    public sealed class GetLabeledOperation : SourceControlOperationBase
    {
        [ScriptAlias("Label")]
        public string UserDefinedLabel { get; set; }
        [ScriptAlias("From")]
        public string SourcePath { get; set; }
        /// <summary>
        /// When true, the target directory is emptied before the labeled source is fetched.
        /// </summary>
        [ScriptAlias("ClearTarget")]
        public bool ClearTargetDirectory { get; set; }
        [ScriptAlias("To")]
        public string TargetPath { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Get source from ", new Hilite((string)config["SourcePath"]), " labeled ", new Hilite((string)config["UserDefinedLabel"])),
                new RichDescription("to ", new DirectoryHilite((string)config["TargetPath"])));
        }
        /// <summary>
        /// Synchronous work wrapped in a completed task; the provider is disposed when the using
        /// block ends, including on the early return.
        /// </summary>
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            using (var provider = this.GetProvider(context))
            {
                var lProvider = provider as ILabelingProvider;
                // The capability check runs before any clearing, so an unsupported provider never
                // empties the target.
                if (lProvider == null)
                {
                    this.LogError("The {0} provider does not support labeling. Consider using the \"Get Latest\" action instead, specifying the source control path directly to a branch or tag. For more information, consult the documentation on Source Control Integration.", provider.GetType().GetCustomAttribute<ProviderPropertiesAttribute>().Name);
                    return Task.FromResult<object>(null);
                }

                var fileOps = context.Agent.GetService<IFileOperationsExecuter>();

                // The target is resolved through the context once, and that result is used for
                // both clearing and fetching, while the source path is handed to the provider as
                // configured.
                var targetPath = context.ResolvePath(this.TargetPath);

                if (this.ClearTargetDirectory)
                {
                    this.LogDebug(string.Format("Clearing target directory \"{0}\" before getting labeled source...", targetPath));
                    fileOps.ClearFolder(targetPath);
                    this.LogDebug("Directory cleared.");
                }

                this.LogInformation(string.Format("Getting by label \"{0}\" from path \"{1}\" ...", this.UserDefinedLabel, this.SourcePath));
                lProvider.GetLabeled(this.UserDefinedLabel, this.SourcePath, targetPath);
                this.LogInformation("Get labeled from source control complete.");
            }
            return Task.FromResult<object>(null);
        }
    }
}
