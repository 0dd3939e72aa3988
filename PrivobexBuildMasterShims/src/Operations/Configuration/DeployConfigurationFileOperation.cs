/*
 * Finds a configuration file in the current application whose name or file path matches
 * ConfigurationFileName, and writes the chosen instance into the target directory using
 * ConfigurationFileDeployer. When several files match, it prefers one that belongs to the current
 * deployable. It also prefers a name match over a path-only match. The version is the one the
 * current release lists for that file, or the latest version when the release lists none. Messages
 * from the deployer are forwarded into this operation's log while it runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.ConfigurationFiles;

namespace Privobex.BuildMaster.Shims.Operations.Configuration
{
    [OperationProperties("Deploy Configuration File", "Deploys an instance of a configuration file to disk.")]
    [Tag("configuration-files")]
    [ScriptAlias("Deploy-ConfigFile")]
    public sealed class DeployConfigurationFileOperation : ExecuteOperation
    {
        /// <summary>
        /// Compared, ignoring case, against both the file's name and its file path.
        /// </summary>
        [ScriptAlias("ConfigFileName")]
        public string ConfigurationFileName { get; set; }

        /// <summary>
        /// Passed unchanged to the deployer to choose which instance of the file is written.
        /// </summary>
        [ScriptAlias("Instance")]
        public string InstanceName { get; set; }

        /// <summary>
        /// Resolved against the execution context before it is handed to the deployer, so a
        /// relative value is taken relative to the context's path.
        /// </summary>
        [Required]
        [ScriptAlias("To")]
        public string TargetDirectory { get; set; }

        [ScriptAlias("OutputFileName")]
        public string CustomFileName { get; set; }

        /// <summary>
        /// Reads the raw configured values by property name, so the description shows the text as
        /// written rather than resolved paths.
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) 
        {
            return new ExtendedRichDescription(
                new RichDescription("Deploy ", new Hilite((string)config["ConfigurationFileName"]), " (", new Hilite((string)config["InstanceName"]), ")"),
                new RichDescription("to ", new DirectoryHilite((string)config["TargetDirectory"]))
            );
        }

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Each step wraps the previous anonymous object, which is why the later lambdas reach
            // back through a.a.a. A file is kept only if its name or its path matches. Sorting in
            // descending order puts true before false, so the deployable match decides first, then
            // the name match, then the path match. For example, file A in another deployable that
            // matches by name loses to file B in the current deployable that matches only by path.
            var configFile = StoredProcs.ConfigurationFiles_GetConfigurationFiles(context.ApplicationId, null, null, null, null).Execute().ConfigurationFiles_Extended
                .Select(
                    f => new
                    {
                        file = f,
                        matchesDeployable = context.DeployableId == f.Deployable_Id
                    }
                )
                .Select(a => new { a, matchesName = string.Equals(a.file.ConfigurationFile_Name, ConfigurationFileName, StringComparison.OrdinalIgnoreCase) })
                .Select(a => new { a, matchesPath = string.Equals(a.a.file.FilePath_Text, ConfigurationFileName, StringComparison.OrdinalIgnoreCase) })
                .Where(a => a.a.matchesName || a.matchesPath)
                .OrderByDescending(a => a.a.a.matchesDeployable)
                .ThenByDescending(a => a.a.matchesName)
                .ThenByDescending(a => a.matchesPath)
                .Select(a => a.a.a.file)
                .FirstOrDefault();

            // With no match, an error is logged and the task completes without deploying anything.
            if (configFile == null)
            {
                this.LogError("Could not find {0} configuration file.", ConfigurationFileName);
                return Task.FromResult<object>(null);
            }

            // The configuration file name can be null, so the path is logged in its place.
            this.LogDebug("Found configuration file \"{0}\" for deployable \"{1}\".", configFile.ConfigurationFile_Name ?? configFile.FilePath_Text, configFile.Deployable_Name);

            // The cast to int? makes FirstOrDefault return null instead of 0 when the release has
            // no entry for this file. A null version then means the latest version.
            var versionNumber = StoredProcs.Releases_GetRelease(context.ApplicationId, context.ReleaseNumber).Execute()
                .ReleaseConfigurationFiles
                .Where(f => f.ConfigurationFile_Id == configFile.ConfigurationFile_Id)
                .Select(f => (int?)f.Version_Number)
                .FirstOrDefault();

            if (versionNumber == null)
                this.LogInformation("Configuration file version number is not specified; using latest version.");

            var deployer = new ConfigurationFileDeployer(
                new ConfigurationFileDeploymentOptions
                {
                    ConfigurationFileId = configFile.ConfigurationFile_Id,
                    InstanceName = this.InstanceName,
                    VersionNumber = versionNumber,
                    TargetDirectory = context.ResolvePath(this.TargetDirectory),
                    FileName = Util.NullIf(this.CustomFileName, string.Empty)
                }
            );

            // The handler is attached before Deploy, so every message raised during deployment
            // reaches this operation's log at its original level.
            deployer.MessageLogged += (s, e) => { this.Log(e.Level, e.Message); };
            deployer.Deploy(context, context.Agent);

            return Task.FromResult<object>(null);
        }
    }
}
