// Stand-in for the server's configuration file deployer (Privobex.BuildMaster.ConfigurationFiles) over the stand-in database.
using System;
using System.IO;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.ConfigurationFiles
{
    public sealed class ConfigurationFileDeploymentOptions
    {
        public int ConfigurationFileId { get; set; }
        public string InstanceName { get; set; }
        public int? VersionNumber { get; set; }
        public string TargetDirectory { get; set; }
        public string FileName { get; set; }
    }

    public sealed class ConfigurationFileDeployer : ILogger
    {
        private readonly ConfigurationFileDeploymentOptions options;

        public ConfigurationFileDeployer(ConfigurationFileDeploymentOptions options)
        {
            this.options = options;
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(MessageLevel logLevel, string message)
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));
        }

        public bool Deploy(IOperationExecutionContext context, AgentBase agent)
        {
            var text = this.GetInstanceText(out var file);
            if (text == null)
                return false;

            var fileOps = agent.GetService<IFileOperationsExecuter>();
            var path = fileOps.CombinePath(this.options.TargetDirectory, this.options.FileName ?? Path.GetFileName(file.FilePath_Text ?? file.ConfigurationFile_Name));
            this.LogInformation($"Writing {this.options.InstanceName} instance to {path}...");
            fileOps.CreateDirectory(this.options.TargetDirectory);
            using (var writer = new StreamWriter(fileOps.OpenFile(path, FileMode.Create, FileAccess.Write), new UTF8Encoding(false)))
            {
                writer.Write(text);
            }

            return true;
        }

        public bool Write(IGenericBuildMasterContext context, TextWriter writer)
        {
            var text = this.GetInstanceText(out _);
            if (text == null)
                return false;

            writer.Write(text);
            return true;
        }

        private string GetInstanceText(out Data.Tables.ConfigurationFiles_Extended file)
        {
            var result = StoredProcs.ConfigurationFiles_GetConfigurationFiles(null, null, this.options.ConfigurationFileId, this.options.InstanceName, this.options.VersionNumber).Execute();
            file = result.ConfigurationFiles_Extended.FirstOrDefault();
            var version = result.ConfigurationFileVersions.FirstOrDefault();
            if (file == null || version == null)
            {
                this.LogError($"There is no {this.options.InstanceName} instance of configuration file {this.options.ConfigurationFileId} (version {this.options.VersionNumber?.ToString() ?? "latest"}).");
                return null;
            }

            return Encoding.UTF8.GetString(version.File_Bytes ?? new byte[0]);
        }
    }
}
