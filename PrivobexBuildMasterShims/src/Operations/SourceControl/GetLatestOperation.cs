/*
 * Fetches the latest code from a repository path into a directory on the agent through the
 * configured provider, with an optional clear of that directory beforehand. Any
 * SourceControlProviderBase is called directly here, so no capability check is made.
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
    [ScriptAlias("Get-Latest-Source")]
    [OperationProperties("Get Latest", "Gets the latest version of code from a repository.")]
    [Tag("source-control")]
    public sealed class GetLatestOperation : SourceControlOperationBase
    {
        [ScriptAlias("From")]
        public string SourcePath { get; set; }
        [ScriptAlias("ClearTarget")]
        public bool ClearTargetDirectory { get; set; }
        [ScriptAlias("To")]
        public string TargetPath { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Get latest source from ", new Hilite((string)config["SourcePath"])),
                new RichDescription("to ", new DirectoryHilite((string)config["TargetPath"])));
        }
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            // The target is resolved and cleared before the provider is looked up, so if
            // GetProvider throws for an unknown provider name, the directory has already been
            // emptied.
            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            var targetPath = context.ResolvePath(this.TargetPath);

            if (this.ClearTargetDirectory)
            {
                this.LogDebug(string.Format("Clearing target directory \"{0}\" before getting latest source...", targetPath));
                fileOps.ClearFolder(targetPath);
                this.LogDebug("Directory cleared.");
            }
            // The provider is disposed after GetLatest returns or throws.
            using (var provider = this.GetProvider(context))
            {
                this.LogInformation(string.Format("Getting latest source code from path \"{0}\"...", this.SourcePath));
                provider.GetLatest(this.SourcePath, targetPath);
                this.LogInformation("Get latest from source control complete.");
            }
            return Task.FromResult<object>(null);
        }
    }
}
