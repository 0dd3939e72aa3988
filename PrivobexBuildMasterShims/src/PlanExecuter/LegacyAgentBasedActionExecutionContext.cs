/*
 * Extends the legacy context with working directories on the agent. By default, target and temp
 * are _TRG and _TMP under ApplicationDirectory/_S{deployable id}. Directory overrides taken from
 * the action are resolved through the wrapped context. Initialize creates and empties these
 * folders before the action runs. Cleanup empties temp and, when the default target holds
 * anything, moves it into the source directory.
 */
using System.Linq;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.IO;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal sealed class LegacyAgentBasedActionExecutionContext : LegacyActionExecutionContext, IAgentBasedActionExecutionContext
    {
        private string sourceOverride;
        private string targetOverride;

        public LegacyAgentBasedActionExecutionContext(BuildMasterExecutionContext context, AgentBasedActionBase action)
            : base(context)
        {
            // A null action leaves both overrides null, so the default directories are used.
            this.sourceOverride = action?.OverriddenSourceDirectory;
            this.targetOverride = action?.OverriddenTargetDirectory;
        }

        public AgentBase Agent => this.context.Agent;

        public string ApplicationDirectory => this.Agent.GetService<IFileOperationsExecuter>().GetExecutionBaseDirectory(this);

        public string BaseWorkingDirectory => this.context.GetBaseDirectory();

        public string SourceDirectory => this.context.ResolvePath(this.sourceOverride);

        public string TargetDirectory
        {
            get
            {
                // With DeployableId 12 this gives ApplicationDirectory/_S12/_TRG. A null
                // DeployableId gives _S0.
                if (string.IsNullOrEmpty(this.targetOverride))
                    return PathEx.Combine(this.ApplicationDirectory, "_S" + (this.context.DeployableId ?? 0), "_TRG");
                else
                    return this.context.ResolvePath(this.targetOverride);
            }
        }

        public string TempDirectory => PathEx.Combine(this.ApplicationDirectory, "_S" + (this.context.DeployableId ?? 0), "_TMP");
        /// <summary>
        /// A missing server maps to 0 for this interface.
        /// </summary>
        int IAgentBasedActionExecutionContext.ServerId => this.context.ServerId ?? 0;

        public override void Initialize()
        {
            var fileOps = this.Agent.GetService<IFileOperationsExecuter>();

            fileOps.CreateDirectory(this.TargetDirectory);
            // An overridden target is created if needed but not emptied, so content already there
            // is kept.
            if (string.IsNullOrEmpty(this.targetOverride))
                fileOps.ClearFolder(this.TargetDirectory);

            fileOps.CreateDirectory(this.TempDirectory);
            fileOps.ClearFolder(this.TempDirectory);
        }

        public override void Cleanup()
        {
            var fileOps = this.Agent.GetService<IFileOperationsExecuter>();

            fileOps.ClearFolder(this.TempDirectory);

            if (string.IsNullOrEmpty(this.targetOverride))
            {
                // The recursive listing is only used to check whether the action left anything in
                // the target.
                var dir = fileOps.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = this.TargetDirectory, Recurse = true, IncludeRootPath = true });
                // An empty target leaves the source directory untouched.
                if (dir.Entry.Files.Any() || dir.Entry.SubDirectories.Any())
                {
                    // The default source is deleted first so the moved target takes its place. An
                    // overridden source is not deleted before the move.
                    if (string.IsNullOrEmpty(this.sourceOverride))
                        fileOps.DeleteDirectories(new[] { this.SourceDirectory });

                    fileOps.MoveDirectory(this.TargetDirectory, this.SourceDirectory);
                }
            }
        }
    }
}
