/*
 * Generates a self-contained database updater executable and writes it to a path on the agent.
 * First it looks up an installed database provider type whose name matches ProviderType. Next it
 * reads every file under AdditionalFilesPath into memory as an extra script. It then passes these,
 * along with the application, deployable, release and connection string, to
 * ChangeScripterGenerator. The resulting stream is copied to the resolved output file, after the
 * target folder is optionally cleared. If no provider matches, an error is logged and nothing is
 * written.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.Database;
using Privobex.IO;

namespace Privobex.BuildMaster.Shims.Operations.Database
{
    [ScriptAlias("Create-DatabaseUpdater")]
    [DisplayName("Build Database Updater Executable")]
    [Description("Generates an executable file that can act as a self-installing package of database change scripts.")]
    [Tag("databases")]
    [Tag("change-scripts")]
    public sealed class PackageChangeScriptsOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("DatabaseType")]
        public string ProviderType { get; set; }

        /// <summary>
        /// Resolved against the execution context, so a relative name lands in the context's path.
        /// </summary>
        [ScriptAlias("OutputFile")]
        [DefaultValue("bmdbupdate.exe")]
        public string ExecutableName { get; set; }

        [ScriptAlias("ConnectionString")]
        public string ConnectionString { get; set; }

        [ScriptAlias("AdditionalFilesPath")]
        public string AdditionalFilesPath { get; set; }

        [ScriptAlias("ClearTarget")]
        public bool ClearTarget { get; set; }

        [ScriptAlias("Verbose")]
        public bool VerboseLogging { get; set; }

        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.LogDebug($"Resolving provider {this.ProviderType}...");
            // Keeps only components that subclass DatabaseProviderBase and whose name matches,
            // ignoring case. The first match wins.
            var providerType = ExtensionsManager.GetComponentsByProperties<ProviderPropertiesAttribute>()
                .Where(p => p.ComponentType.IsSubclassOf(typeof(DatabaseProviderBase)))
                .Where(p => string.Equals(p.Name, this.ProviderType, StringComparison.OrdinalIgnoreCase))
                .Select(p => p.ComponentType)
                .FirstOrDefault();

            if (providerType == null)
            {
                this.LogError($"Could not find installed provider type with name \"{this.ProviderType}\"");
                return Complete;
            }

            this.LogDebug("Provider type is " + providerType.FullName);

            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            var exeName = context.ResolvePath(this.ExecutableName);
            this.LogInformation($"Generating change scripter in {exeName}...");

            var extraScripts = new List<ChangeScripterGenerator.ScriptInfo>();

            if (!string.IsNullOrEmpty(this.AdditionalFilesPath))
            {
                var path = context.ResolvePath(this.AdditionalFilesPath);
                this.LogDebug("Adding files in " + path);

                // OfType keeps only file entries, so directory entries are skipped.
                foreach (var file in fileOps.GetFileSystemInfos(path, MaskingContext.IncludeAll).OfType<SlimFileInfo>())
                {
                    if (this.VerboseLogging)
                        this.LogDebug($"Adding {file.FullName}...");

                    // The name is made relative by cutting off the resolved base path and any
                    // leading separators. For example, path C:\extra and file C:\extra\sub\a.sql
                    // give the name sub\a.sql.
                    extraScripts.Add(
                        new ChangeScripterGenerator.ScriptInfo
                        {
                            Name = file.FullName.Substring(path.Length).TrimStart('/', '\\'),
                            Text = fileOps.ReadAllText(file.FullName)
                        }
                    );
                }
            }

            // The output directory is created before the executable is generated and before any
            // clearing.
            fileOps.CreateDirectory(PathEx.GetDirectoryName(exeName));

            // A null ApplicationId is passed as 0.
            using (var stream = ChangeScripterGenerator.GenerateChangeScripter(providerType, context.ApplicationId ?? 0, context.DeployableId, context.ReleaseNumber, this.ConnectionString, extraScripts))
            {
                // Clearing happens after the extra files were read and the executable was
                // generated. Files under AdditionalFilesPath inside this folder are therefore
                // already held in memory. After clearing, the folder holds the newly written
                // executable.
                if (this.ClearTarget)
                {
                    var targetDirectory = PathEx.GetDirectoryName(exeName);
                    this.LogDebug($"Clearing {targetDirectory}...");
                    fileOps.ClearFolder(targetDirectory);
                    this.LogDebug($"{targetDirectory} cleared.");
                }

                // FileMode.Create overwrites any existing file with the same name.
                using (var targetFile = fileOps.OpenFile(exeName, FileMode.Create, FileAccess.Write))
                {
                    stream.CopyTo(targetFile);
                }
            }

            this.LogDebug("Database updater executable created.");
            return Complete;
        }
    }
}
