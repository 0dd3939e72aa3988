/*
 * Copies the files matched by include and exclude masks from a source directory, reached through
 * one server's agent, into a target directory reached through another's, keeping their relative
 * paths. Each side's file operations come from GetFileOperations, and a blank server name means
 * the current server. With DeleteTarget set, target files that match the same masks but have no
 * counterpart in the source are deleted before copying, so for the matched set the target mirrors
 * the source.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Shims.PlanExecuter;
using Privobex.Diagnostics;
using Privobex.IO;

namespace Privobex.BuildMaster.Shims.Operations.Files
{
    [OperationProperties("Transfer Files", "Copies files from a directory on one server to a directory on another.")]
    [ScriptAlias("Transfer-Files")]
    [Tag("files")]
    public sealed class TransferFilesOperation : ExecuteOperation
    {
        [ScriptAlias("FromDirectory")]
        public string SourceDirectory { get; set; }

        [Required]
        [ScriptAlias("ToDirectory")]
        public string TargetDirectory { get; set; }

        [ScriptAlias("FromServer")]
        public string SourceServerName { get; set; }

        [ScriptAlias("ToServer")]
        public string TargetServerName { get; set; }

        [ScriptAlias("Include")]
        [DefaultValue("**")]
        public IEnumerable<string> Includes { get; set; }

        [ScriptAlias("Exclude")]
        public IEnumerable<string> Excludes { get; set; }

        [ScriptAlias("DeleteTarget")]
        public bool DeleteTarget { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Transfer ", new MaskHilite((string[])config[nameof(Includes)], (string[])config[nameof(Excludes)])),
                new RichDescription("from ", new DirectoryHilite(config[nameof(SourceDirectory)]), " to ", new DirectoryHilite(config[nameof(TargetDirectory)]))
            );
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var source = this.GetFileOperations(this.SourceServerName, context);
            var target = this.GetFileOperations(this.TargetServerName, context);
            // An unresolved server has already been logged as an error, so the operation ends
            // without copying anything.
            if (source == null || target == null)
                return;

            var sourcePath = context.ResolvePath(this.SourceDirectory);
            var targetPath = context.ResolvePath(this.TargetDirectory);
            var mask = new MaskingContext(this.Includes, this.Excludes);

            this.LogInformation($"Transferring files from {sourcePath} to {targetPath}...");
            // Only files are collected, as paths relative to the source root. For source C:\src
            // the file C:\src\a\b.txt is kept as a\b.txt, which is later joined to the target
            // root.
            var sourceFiles = source.GetFileSystemInfos(sourcePath, mask).OfType<SlimFileInfo>().Select(f => Path.GetRelativePath(sourcePath, f.FullName)).ToList();
            target.CreateDirectory(targetPath);

            if (this.DeleteTarget)
            {
                foreach (var file in target.GetFileSystemInfos(targetPath, mask).OfType<SlimFileInfo>())
                {
                    // A target file is kept only when the same relative path, compared
                    // case-sensitively, is in the source list.
                    if (!sourceFiles.Contains(Path.GetRelativePath(targetPath, file.FullName)))
                    {
                        this.LogDebug($"Deleting {file.FullName}...");
                        File.Delete(file.FullName);
                    }
                }
            }

            foreach (var file in sourceFiles)
            {
                var targetFile = target.CombinePath(targetPath, file);
                this.LogDebug($"Copying {file}...");
                // Creates each file's parent folder, so nested source folders are rebuilt on the
                // target; empty source folders are not copied.
                target.CreateDirectory(PathEx.GetDirectoryName(targetFile));
                using (var input = source.OpenFile(source.CombinePath(sourcePath, file), FileMode.Open, FileAccess.Read))
                using (var output = target.OpenFile(targetFile, FileMode.Create, FileAccess.Write))
                {
                    // FileMode.Create above overwrites an existing target file. The copy uses a 64
                    // KiB buffer and stops when the operation is cancelled.
                    await input.CopyToAsync(output, 65536, context.CancellationToken);
                }
            }

            this.LogInformation($"{sourceFiles.Count} files transferred.");
        }

        private IFileOperationsExecuter GetFileOperations(string serverName, IOperationExecutionContext context)
        {
            // An empty name selects the agent of the server the operation runs on. Otherwise the
            // server is looked up by name, and an unknown name gives null.
            var agent = string.IsNullOrEmpty(serverName) ? context.Agent : ServerInfo.GetServerInfo(serverName)?.Agent;
            if (agent == null)
                this.LogError($"Could not resolve server {Util.CoalesceStr(serverName, "(current)")}.");

            return agent?.GetService<IFileOperationsExecuter>();
        }
    }
}
