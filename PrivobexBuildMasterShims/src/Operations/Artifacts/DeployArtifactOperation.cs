/*
 * Copies or unpacks a stored artifact zip into a target directory reached through the agent's file
 * service. ExecuteAsync resolves an optional deployable override, ensures the target exists, and
 * clears it unless DoNotClearTargetDirectory is set. It then rebuilds the artifact path from
 * application, release, build, deployable and name. The zip is read from the local artifacts base
 * path. Its bytes are either copied as one .zip file, or each entry that passes
 * IsRelativeEntryPath is written as a file or directory under the target.
 */
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;
using Privobex.IO;

namespace Privobex.BuildMaster.Shims.Operations.Artifacts
{
    [OperationProperties("Deploy Build Artifact", "Retrieves the specified artifact from the artifact library and deploys it to a directory.")]
    [ScriptAlias("Deploy-Artifact")]
    [Tag("artifacts")]
    public sealed class DeployArtifactOperation : ExecuteOperation
    {
        [ScriptAlias("Name")]
        [Description("The artifact name uniquely identifies this artifact within the current deployable and build.")]
        public string ArtifactName { get; set; }
        /// <summary>
        /// When set, its deployable id replaces the execution's own in the artifact path.
        /// </summary>
        [ScriptAlias("Deployable")]
        [Description("The deployable with which this artifact will is associated.")]
        public string DeployableName { get; set; }
        [ScriptAlias("To")]

        [Required]
        [Description("The directory of the operation's output.")]
        public string TargetDirectory { get; set; }
        /// <summary>
        /// Copies the archive unchanged to ArtifactName.zip in the target instead of extracting it.
        /// </summary>
        [ScriptAlias("DeployAsZipFile")]
        public bool DeployAsZipFile { get; set; }
        /// <summary>
        /// Left false, the target folder is cleared before deployment, so files from earlier
        /// deployments are removed first.
        /// </summary>
        [ScriptAlias("DoNotClearTarget")]
        public bool DoNotClearTargetDirectory { get; set; }

        [ScriptAlias("LogVerbose")]
        [Description("When set to true, the operation will write to the logs more aggressively than normal. The default is false.")]
        public bool VerboseLogging { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Deploy ",
                    new Hilite((string)config[nameof(ArtifactName)]),
                    " artifact"
                ),
                new RichDescription(
                    "to ",
                    new DirectoryHilite((string)config[nameof(TargetDirectory)])
                )
            );
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            if (context.Agent == null)
            {
                this.LogError("Server context is required to deploy an artifact.");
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

                deployableId = deployable.DeployableId;
            }

            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            var targetPath = context.ResolvePath(this.TargetDirectory);

            if (this.VerboseLogging)
                this.LogDebug($"Ensuring that {targetPath} exists...");
            // The directory is created before clearing, so ClearFolder runs on an existing
            // directory and later paths can be combined under it.
            fileOps.CreateDirectory(targetPath);

            if (!this.DoNotClearTargetDirectory)
            {
                this.LogInformation($"Clearing directory {targetPath}...");
                fileOps.ClearFolder(targetPath);
                this.LogInformation("Directory cleared.");
            }

            // A null deployable id maps to 0, the same as in CreateArtifactOperation, so both
            // build the same path for the same inputs.
            var artifactFileName = Util.Artifacts.GetFullArtifactPath(
                CoreExConfig.ArtifactsBasePath,
                context.ApplicationId.Value,
                context.ReleaseNumber,
                context.BuildNumber,
                deployableId ?? 0,
                this.ArtifactName);

            if (this.VerboseLogging)
                this.LogDebug("Artifact file is " + artifactFileName);
            if (this.DeployAsZipFile)
            {
                var destZipFile = fileOps.CombinePath(targetPath, this.ArtifactName + ".zip");
                this.LogInformation($"Deploying {this.ArtifactName} artifact to {destZipFile} as zip file...");

                // The source is the local artifact file, opened with FileShare.Read so other
                // readers can still open it. The copy goes to the agent with a 64 KB buffer, and
                // FileMode.Create overwrites an existing zip of that name.
                using var sourceStream = FileEx.Open(artifactFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
                using var targetStream = fileOps.OpenFile(destZipFile, FileMode.Create, FileAccess.Write);
                await sourceStream.CopyToAsync(targetStream, 65536, context.CancellationToken);
            }
            else
            {
                this.LogInformation($"Deploying {this.ArtifactName} artifact to {targetPath}...");
                using (var zipFile = ZipFile.OpenRead(artifactFileName))
                {
                    foreach (var entry in zipFile.Entries)
                    {
                        // Entries that fail the path check are logged as errors and skipped, and
                        // extraction continues with the rest of the archive.
                        if (!IsRelativeEntryPath(entry.FullName))
                        {
                            this.LogError($"Skipping entry {entry.FullName} because it does not resolve to a path inside {targetPath}.");
                            continue;
                        }

                        var fileName = fileOps.CombinePath(targetPath, entry.FullName);

                        // Names ending in '/' are directory entries, such as those
                        // CreateArtifactOperation writes for empty folders; they carry no data.
                        if (entry.FullName.EndsWith("/"))
                        {
                            if (this.VerboseLogging)
                                this.LogDebug($"Creating directory {fileName}...");

                            fileOps.CreateDirectory(fileName);
                        }
                        else
                        {

                            if (this.VerboseLogging)
                                this.LogDebug($"Deploying file {fileName}...");

                            // Parent folders are created first because a file entry need not
                            // follow a directory entry for its folder. FileMode.Create overwrites
                            // files kept when clearing is off.
                            fileOps.CreateDirectory(PathEx.GetDirectoryName(fileName));
                            using var fileStream = fileOps.OpenFile(fileName, FileMode.Create, FileAccess.Write);
                            using var entryStream = entry.Open();
                            await entryStream.CopyToAsync(fileStream, 65536, context.CancellationToken);
                        }
                    }
                }
            }

            this.LogInformation("Artifact deployed.");
        }

        /// <summary>
        /// Accepts a name only if it does not start with / or \, has no colon as its second
        /// character, and has no segment made solely of dots and spaces that contains '..'.
        /// Examples: a/../b fails on '..'; a/./b passes because '.' has no '..'; a/..b passes
        /// because trimming leaves '..b'; C:x fails on the colon.
        /// </summary>
        private static bool IsRelativeEntryPath(string entryName)
        {
            if (entryName.StartsWith("/") || entryName.StartsWith("\\") || (entryName.Length >= 2 && entryName[1] == ':'))
                return false;

            foreach (var segment in entryName.Split('/', '\\'))
            {
                if (segment.TrimEnd(' ', '.').Length == 0 && segment.Contains(".."))
                    return false;
            }

            return true;
        }
    }
}
