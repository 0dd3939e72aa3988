// Stand-in for the server's built-in legacy actions, as persisted settings that the importer converts (Privobex.BuildMaster.Extensibility.Actions.*).
namespace Privobex.BuildMaster.Extensibility.Actions
{
    public abstract class ProviderBasedActionBase : AgentBasedActionBase
    {
        public int ProviderId { get; set; }
        public string ProviderName { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.Artifacts
{
    public sealed class CreateArtifactAction : AgentBasedActionBase
    {
        public string ArtifactName { get; set; }
    }

    public sealed class DeployArtifactAction : AgentBasedActionBase
    {
        public string ArtifactName { get; set; }
        public bool DeployAsZipFile { get; set; }
        public bool DoNotClearTargetDirectory { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.Configuration
{
    public sealed class DeployConfigurationFileAction : AgentBasedActionBase
    {
        public string ConfigurationFileName { get; set; }
        public string InstanceName { get; set; }
        public string CustomFileName { get; set; }
    }

    public sealed class ExportConfigurationFileAction : AgentBasedActionBase
    {
        public string ConfigurationFileName { get; set; }
        public string InstanceName { get; set; }
        public string CustomFileName { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    public sealed class BackupDatabaseAction : ProviderBasedActionBase
    {
        public string DbName { get; set; }
        public string BackupPath { get; set; }
    }

    public sealed class ExecuteDatabaseChangeScriptsAction : ProviderBasedActionBase
    {
        public bool InitializeDatabase { get; set; }
    }

    public sealed class PackageChangeScriptsAction : AgentBasedActionBase
    {
        public string ProviderType { get; set; }
        public string ExecutableName { get; set; }
        public string ConnectionString { get; set; }
        public bool IncludeAdditionalScriptFiles { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.Files
{
    public sealed class TransferFilesAction : ActionBase
    {
        public string SourceDirectory { get; set; }
        public string TargetDirectory { get; set; }
        public string[] IncludeFileMasks { get; set; }
        public bool DeleteTarget { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.General
{
    public enum CommandLineSuccessExitCode
    {
        EqualZero,
        GreaterThanZero,
        LessThanZero,
        GreaterThanZeroOrEqual,
        Ignore
    }

    public sealed class CommandLineAction : AgentBasedActionBase
    {
        public string ExePath { get; set; }
        public string Arguments { get; set; }
        public bool DoNotFailOnStandardError { get; set; }
        public CommandLineSuccessExitCode SuccessExitCode { get; set; }
    }

    public sealed class ManualAction : ActionBase
    {
        public string TaskName { get; set; }
        public string TaskDescription { get; set; }
        public string AssignedToPrincipal { get; set; }
        public bool SendEmailNotifications { get; set; }
    }

    public sealed class SleepAction : ActionBase
    {
        public string SecondsToSleep { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.HTTP
{
    public sealed class HttpGetAction : ActionBase
    {
        public string Url { get; set; }
        public string HttpMethod { get; set; }
        public string ErrorStatusCodes { get; set; }
        public bool LogResponseBody { get; set; }
        public bool SaveResponseBodyAsVariable { get; set; }
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.IssueTracking
{
    public sealed class AppendIssueDescriptionAction : ActionBase
    {
        public string TextToAppend { get; set; }
        public string StatusFilter { get; set; }
    }

    public sealed class CloseIssuesAction : ActionBase
    {
    }
}

namespace Privobex.BuildMaster.Extensibility.Actions.SourceControl
{
    public sealed class ApplyLabelAction : ProviderBasedActionBase
    {
        public string SourcePath { get; set; }
        public string UserDefinedLabel { get; set; }
    }

    public sealed class GetLabeledAction : ProviderBasedActionBase
    {
        public string SourcePath { get; set; }
        public string UserDefinedLabel { get; set; }
        public bool ClearTargetDirectory { get; set; }
    }

    public sealed class GetLatestAction : ProviderBasedActionBase
    {
        public string SourcePath { get; set; }
        public bool ClearTargetDirectory { get; set; }
    }
}
