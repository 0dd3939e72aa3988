/*
 * Looks up a server by name and pairs its id and name with an agent used for file operations,
 * including deleting an execution's temporary directory on that server.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal sealed class ServerInfo
    {
        private ServerInfo(int serverId, string name)
        {
            this.ServerId = serverId;
            this.Name = name;
            this.Agent = new AgentBase();
        }

        public int ServerId { get; }
        public string Name { get; }
        public AgentBase Agent { get; }

        /// <summary>
        /// Returns null when no server has that name. The constructor is private, so this is the
        /// only way to build one.
        /// </summary>
        public static ServerInfo GetServerInfo(string serverName)
        {
            var server = StoredProcs.Servers_GetServerByName(serverName).Execute();
            return server == null ? null : new ServerInfo(server.Server_Id, server.Server_Name);
        }

        public Task DeleteExecutionTempDirectoryAsync(int executionId, ILogger logger)
        {
            var fileOps = this.Agent.GetService<IFileOperationsExecuter>();
            // The base directory is computed from a context that carries only this server's id and
            // the execution id, with every other value null. Deletion runs synchronously, and an
            // already completed task is returned.
            var path = fileOps.GetExecutionBaseDirectory(new SimpleBuildMasterContext(null, null, null, null, this.ServerId, executionId, null, null, null));
            logger?.LogDebug($"Deleting {path} on {this.Name}...");
            fileOps.DeleteDirectories(new[] { path });
            return Task.CompletedTask;
        }

        public override string ToString() => this.Name;
    }
}
