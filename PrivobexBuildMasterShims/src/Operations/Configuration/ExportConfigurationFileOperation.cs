/*
 * Writes a configuration file from the database to disk through the agent's file service, without
 * recording a deployment. ExecuteAsync picks the configuration file whose name or stored path
 * matches ConfigurationFileName, then looks up the version pinned to it in the current release. It
 * opens the output file and hands the file id, instance name and version to
 * ConfigurationFileDeployer. The deployer writes through a UTF-8 writer, and its logged messages
 * are forwarded to this operation's log.
 */
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.ConfigurationFiles;
using Privobex.Diagnostics;
using Privobex.IO;
using System.Linq;
using System.IO;
using System.Text;
using Privobex.BuildMaster.Extensibility.Agents;
using System.Threading.Tasks;

namespace Privobex.BuildMaster.Shims.Operations.Configuration
{
    [OperationProperties("Export Configuration File", "Exports a configuration file instance or template to disk without recording a deployment.")]
    [ScriptAlias("Export-ConfigFile")]
    [Tag("configuration-files")]
    public sealed class ExportConfigurationFileOperation : ExecuteOperation
    {
        [ScriptAlias("ConfigFileName")]
        public string ConfigurationFileName { get; set; }
        [ScriptAlias("Instance")]
        public string InstanceName { get; set; }
        [ScriptAlias("To")]
        [Required]
        public string TargetDirectory { get; set; }
        /// <summary>
        /// If not given, Util.CoalesceStr falls back to the configuration file's stored
        /// FilePath_Text, resolved under TargetDirectory.
        /// </summary>
        [ScriptAlias("OutputFileName")]
        public string CustomFileName { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Export ",
                    new Hilite((string)config[nameof(ConfigurationFileName)]),
                    " (",
                    new Hilite((string)config[nameof(InstanceName)]),
                    ")"
                ),
                new RichDescription(
                    "to ",
                    new DirectoryHilite((string)config[nameof(TargetDirectory)])
                )
            );
        }

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Matches case-insensitively on either the file name or its path. Sorting descending
            // on the boolean comparisons puts name matches first, then path matches, so a file
            // named X wins over another whose path is X.
            var configFile = StoredProcs
                .ConfigurationFiles_GetConfigurationFiles(context.ApplicationId, context.DeployableId, null, null, null)
                .Execute()
                .ConfigurationFiles_Extended
                .Where(f => string.Equals(f.ConfigurationFile_Name, this.ConfigurationFileName, System.StringComparison.OrdinalIgnoreCase) || string.Equals(f.FilePath_Text, this.ConfigurationFileName, System.StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(f => string.Equals(f.ConfigurationFile_Name, this.ConfigurationFileName, System.StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(f => string.Equals(f.FilePath_Text, this.ConfigurationFileName, System.StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault();
            if (configFile == null)
            {
                this.LogError($"Could not find {this.ConfigurationFileName} configuration file.");
                // The method is not async, so every exit returns an already completed task.
                return Task.FromResult<object>(null);
            }

            // Null when the release has no entry for this file; the cast to int? lets
            // FirstOrDefault tell that apart from version 0.
            var versionNumber = StoredProcs
                .Releases_GetRelease(context.ApplicationId, context.ReleaseNumber)
                .Execute()
                .ReleaseConfigurationFiles
                .Where(f =>f.ConfigurationFile_Id == configFile.ConfigurationFile_Id)
                .Select(f => (int?)f.Version_Number)
                .FirstOrDefault();
            if (versionNumber == null)
            {
                this.LogInformation("Configuration file version number is not specified; using latest version.");
            }

            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            var filePath = PathEx.Combine(context.ResolvePath(this.TargetDirectory), Util.CoalesceStr(this.CustomFileName, configFile.FilePath_Text));
            this.LogDebug($"Writing configuration file to {filePath}...");
            fileOps.CreateDirectory(PathEx.GetDirectoryName(filePath));
            // The output file is created before the deployer runs, so a failed Write still leaves
            // the file behind. The using declarations dispose the writer before the stream at
            // method end, flushing what Write produced, and UTF8Encoding(false) writes no byte
            // order mark.
            using var stream = fileOps.OpenFile(filePath, FileMode.Create, FileAccess.Write);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));

            var deployer = new ConfigurationFileDeployer(
                new ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = configFile.ConfigurationFile_Id,
                    InstanceName = this.InstanceName,
                    VersionNumber = versionNumber
                }
            );
            deployer.MessageLogged += (s, e) => this.Log(e.Level, e.Message);
            // On a false result this method logs nothing more.
            if (deployer.Write((IGenericBuildMasterContext)context, writer))
            {
                this.LogInformation("Configuration file exported.");
            }
            return Task.FromResult<object>(null);
        }
    }
}
