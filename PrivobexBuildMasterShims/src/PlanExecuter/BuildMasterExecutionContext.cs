/*
 * Supplies operations with the current execution's ids, release and build numbers, read live from
 * the executer, plus the server, deployable and working directory they run against. The With
 * methods return changed shallow copies and leave the original as it was, so deriving a context
 * for a nested scope doesn't alter one already handed out; all copies share the same executer.
 * Paths resolve against the chosen directory, or else the agent's base directory for this
 * execution.
 */
using System.IO;
using System.Threading;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal sealed class BuildMasterExecutionContext : IOperationExecutionContext, IGenericBuildMasterContext
    {
        private readonly DeploymentPlanExecuter executer;
        private DeployableInfo deployable;
        private ServerInfo server;
        private string directory;

        public BuildMasterExecutionContext(DeploymentPlanExecuter executer)
        {
            this.executer = executer;
        }

        public int ApplicationId => this.executer.Execution.Application_Id;
        public int? ApplicationGroupId => this.executer.Execution.ApplicationGroup_Id;
        public int? EnvironmentId => this.executer.Execution.Environment_Id;
        public int ExecutionId => this.executer.Execution.Execution_Id;
        public string ReleaseNumber => this.executer.Execution.Release_Number;
        public string BuildNumber => this.executer.Execution.Build_Number;
        public int? WorkflowId => this.executer.Execution.Workflow_Id;
        public int? ServerId => this.server?.ServerId;
        public int? DeployableId => this.deployable?.DeployableId;
        public string DeployableName => this.deployable?.ToString();
        public AgentBase Agent => this.server?.Agent;
        public IExecuterContext ExecuterContext { get; private set; }
        /// <summary>
        /// Without an executer context there is nothing to cancel, so CancellationToken.None is
        /// returned.
        /// </summary>
        public CancellationToken CancellationToken => this.ExecuterContext?.CancellationToken ?? CancellationToken.None;

        int? IOperationExecutionContext.ApplicationId => this.ApplicationId;
        int? IGenericBuildMasterContext.ApplicationId => this.ApplicationId;
        int? IGenericBuildMasterContext.ExecutionId => this.ExecutionId;

        public BuildMasterExecutionContext WithExecuterContext(IExecuterContext context) => this.With(c => c.ExecuterContext = context);
        public BuildMasterExecutionContext WithDeployable(DeployableInfo deployable) => this.With(c => c.deployable = deployable);
        /// <summary>
        /// Changing the server clears the directory, because a directory resolved under the
        /// previous server's base path is dropped rather than carried to the new server.
        /// </summary>
        public BuildMasterExecutionContext WithServer(ServerInfo server) => this.With(c => { c.server = server; c.directory = null; });
        /// <summary>
        /// The new directory resolves against the current one, so nested calls stack: from C:\w,
        /// WithDirectory("src") gives C:\w\src.
        /// </summary>
        public BuildMasterExecutionContext WithDirectory(string directory) => this.With(c => c.directory = this.ResolvePath(directory));

        public IDeployableInfo GetDeployable(string deployableName) => this.executer.GetDeployable(deployableName);

        public string GetBaseDirectory() => this.Agent?.GetService<IFileOperationsExecuter>().GetExecutionBaseDirectory(this);

        /// <summary>
        /// An empty path returns the current directory. With no directory and no agent, the path
        /// comes back unchanged. Otherwise Path.Combine joins them, and an already rooted path is
        /// kept as it is.
        /// </summary>
        public string ResolvePath(string path)
        {
            var current = this.directory ?? this.GetBaseDirectory();
            if (string.IsNullOrEmpty(path))
                return current;

            return current == null ? path : Path.Combine(current, path);
        }

        private BuildMasterExecutionContext With(System.Action<BuildMasterExecutionContext> change)
        {
            var copy = (BuildMasterExecutionContext)this.MemberwiseClone();
            change(copy);
            return copy;
        }
    }
}
