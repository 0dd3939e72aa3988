// Stand-in for the server's extension model (Privobex.BuildMaster.Extensibility).
using System;

namespace Privobex.BuildMaster.Extensibility
{
    public interface IGenericBuildMasterContext
    {
        int? ApplicationGroupId { get; }
        int? ApplicationId { get; }
        int? DeployableId { get; }
        int? EnvironmentId { get; }
        int? ServerId { get; }
        int? ExecutionId { get; }
        string ReleaseNumber { get; }
        string BuildNumber { get; }
        int? WorkflowId { get; }
    }

    public sealed class SimpleBuildMasterContext : IGenericBuildMasterContext
    {
        public SimpleBuildMasterContext(int? applicationGroupId, int? applicationId, int? deployableId, int? environmentId, int? serverId, int? executionId, string releaseNumber, string buildNumber, int? workflowId)
        {
            this.ApplicationGroupId = applicationGroupId;
            this.ApplicationId = applicationId;
            this.DeployableId = deployableId;
            this.EnvironmentId = environmentId;
            this.ServerId = serverId;
            this.ExecutionId = executionId;
            this.ReleaseNumber = releaseNumber;
            this.BuildNumber = buildNumber;
            this.WorkflowId = workflowId;
        }

        public int? ApplicationGroupId { get; }
        public int? ApplicationId { get; }
        public int? DeployableId { get; }
        public int? EnvironmentId { get; }
        public int? ServerId { get; }
        public int? ExecutionId { get; }
        public string ReleaseNumber { get; }
        public string BuildNumber { get; }
        public int? WorkflowId { get; }
    }

    public interface IExtensible
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public abstract class ExtensionPropertiesAttribute : Attribute
    {
        public string Name { get; protected set; }
    }
}
