/*
 * Packs files gathered through an agent into a zip under the artifacts base path on the machine
 * running the operation, then records the artifact in the database. ExecuteAsync first settles the
 * deployable and builds the zip path from application, release, build, deployable and name. It
 * then lists matches under the resolved source directory and streams each file into a new entry.
 * Directories with no directly matched file get an explicit empty entry. Each validation failure
 * logs an error and returns before any zip is created.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;
using Privobex.IO;

namespace Privobex.BuildMaster.Shims.Operations.Artifacts
{
    [OperationProperties("Create Build Artifact", "Collects all of the files in a directory, compresses them in a zip file, and saves it to the artifact library.")]
    [ScriptAlias("Create-Artifact")]
    [Tag("artifacts")]
    [DefaultProperty(nameof(ArtifactName))]
    public sealed class CreateArtifactOperation : ExecuteOperation
    {
        /// <summary>
        /// Used both in the zip file path and in the database record.
        /// </summary>
        [ScriptAlias("Name")]
        [Description("The artifact name uniquely identifies this artifact within the current deployable and build.")]
        public string ArtifactName { get; set; }
        /// <summary>
        /// Optional. When set, it overrides the execution's own deployable, which must then resolve
        /// in the current release and not be imported.
        /// </summary>
        [ScriptAlias("Deployable")]
        [Description("The deployable with which this artifact will be associated.")]
        public string DeployableName { get; set; }
        [ScriptAlias("Include")]
        [Description("Specifies the files to include for the operation. The default is *. To learn more about masking, visit the <a href=\"#\">Masking documentation</a>.")]
        [DefaultValue("**")]
        public IEnumerable<string> Includes { get; set; }
        [ScriptAlias("Exclude")]
        [Description("Specifies the files to exclude for the operation. To learn more about masking, visit the <a href=\"#\">Masking documentation</a>.")]
        public IEnumerable<string> Excludes { get; set; }
        [ScriptAlias("From")]
        [Description("The source directory used for the operation. The default is the working directory of the agent.")]
        public string SourceDirectory { get; set; }

        [ScriptAlias("LogVerbose")]
        [Description("When set to true, the operation will write to the logs more aggressively than normal. The default is false.")]
        public bool VerboseLogging { get; set; }

        /// <summary>
        /// Reads raw configuration values rather than properties, so the casts expect Includes and
        /// Excludes as string arrays.
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Create ",
                    new Hilite((string)config[nameof(ArtifactName)]),
                    " artifact"
                ),
                new RichDescription(
                    "from ",
                    new MaskHilite((string[])config[nameof(Includes)], (string[])config[nameof(Excludes)]),
                    " in ",
                    new DirectoryHilite((string)config[nameof(SourceDirectory)])
                )
            );
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Without an agent there is no file service to read sources from, so the operation
            // stops before touching the artifact store or database.
            if (context.Agent == null)
            {
                this.LogError("Server context is required to create an artifact.");
                return;
            }

            var deployableId = context.DeployableId;
            if (!string.IsNullOrWhiteSpace(this.DeployableName))
            {
                var deployable = context.GetDeployable(this.DeployableName);
                if (deployable == null)
                {
                    this.LogError($"Could not resolve deployable {this.DeployableName}. Make sure it is included in the current release.");
                    return;
                }
                if (deployable.IsImported)
                {
                    this.LogError("Cannot create an artifact for an imported deployable.");
                    return;
                }

                deployableId = deployable.DeployableId;
            }
            else
            {
                // With no Deployable override, the execution's own deployable, when present, is
                // looked up by name only to reject an imported one. deployableId stays as the
                // context gave it.
                if (context.DeployableId != null && context.GetDeployable(context.DeployableName).IsImported)
                {
                    this.LogError("Cannot create an artifact for an imported deployable.");
                    return;
                }
            }

            // A null deployable id becomes 0 in the file path, while the database call below still
            // receives the nullable id.
            var artifactFileName = Util.Artifacts.GetFullArtifactPath(
                CoreExConfig.ArtifactsBasePath,
                context.ApplicationId.Value,
                context.ReleaseNumber,
                context.BuildNumber,
                deployableId ?? 0,
                this.ArtifactName);

            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            var sourcePath = context.ResolvePath(this.SourceDirectory);

            this.LogInformation($"Getting list of files in {sourcePath} to add to artifact...");
            var matches = fileOps.GetFileSystemInfos(sourcePath, new MaskingContext(this.Includes, this.Excludes));

            this.LogDebug($"Found {matches.Count} matches.");
            // Collects the parent directory of every matched file, compared case-insensitively, so
            // the loop can skip directories already implied by their files. A directory holding
            // only subdirectories is not added and still gets its own entry.
            var directoriesThatAreNotEmpty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var fileInfo in matches.OfType<SlimFileInfo>())
            {
                directoriesThatAreNotEmpty.Add(fileInfo.DirectoryName);
            }

            this.LogDebug($"Creating {artifactFileName}...");
            // The zip is written with the local ZipFile API, so its folder is created on this
            // machine, not through the agent's file service.
            DirectoryEx.Create(PathEx.GetDirectoryName(artifactFileName));
            using (var zipFile = ZipFile.Open(artifactFileName, ZipArchiveMode.Create))
            {
                foreach (var item in matches)
                {
                    if (item is SlimFileInfo fileInfo)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug($"Capturing file {fileInfo.FullName}...");

                        // Each file is read through the agent and copied into its entry with a 64
                        // KB buffer, honoring cancellation. Both streams close before the next
                        // item.
                        using var fileStream = fileOps.OpenFile(fileInfo.FullName, FileMode.Open, FileAccess.Read);

                        var entryPath = GetZipEntryPath(sourcePath, fileInfo.FullName);
                        var zipEntry = zipFile.CreateEntry(entryPath);
                        using var zipEntryStream = zipEntry.Open();
                        await fileStream.CopyToAsync(zipEntryStream, 65536, context.CancellationToken);
                    }
                    else if (!directoriesThatAreNotEmpty.Contains(item.FullName))
                    {
                        if (this.VerboseLogging)
                            this.LogDebug($"Capturing empty directory {item.FullName}...");

                        // A trailing slash marks a zip directory entry; DeployArtifactOperation
                        // creates a directory for each entry ending in '/'.
                        var entryPath = GetZipEntryPath(sourcePath, item.FullName) + "/";
                        zipFile.CreateEntry(entryPath);
                    }
                }
            }

            // An empty match list still yields an entry-less zip and a database record; only a
            // warning is logged.
            if (matches.Count == 0)
            {
                this.LogWarning("There were no files or directories captured in this artifact.");
            }

            // Runs after the using block has disposed the archive, so the record is written only
            // once the zip file is complete.
            StoredProcs.Artifacts_CreateOrReplaceArtifact(context.ApplicationId, context.ReleaseNumber, context.BuildNumber, deployableId, this.ArtifactName, context.ExecutionId).Execute();
        }

        /// <summary>
        /// Strips the source directory prefix and normalizes separators, so sourcePath must begin
        /// with sourceDirectory. Example: directory C:\src (6 characters) and file C:\src\bin\a.dll
        /// give \bin\a.dll, then /bin/a.dll, then bin/a.dll.
        /// </summary>
        private static string GetZipEntryPath(string sourceDirectory, string sourcePath)
        {
            return sourcePath.Substring(sourceDirectory.Length).Replace('\\', '/').TrimStart('/');
        }
    }
}
