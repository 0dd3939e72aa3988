using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.Artifacts;
using Privobex.BuildMaster.Extensibility.Actions.Configuration;
using Privobex.BuildMaster.Extensibility.Actions.Files;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Extensibility.Actions.HTTP;
using Xunit;

namespace Privobex.BuildMaster.Shims.Tests
{
    public sealed class OperationTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public OperationTests()
        {
            Environment.SetEnvironmentVariable("BM_ArtifactsBasePath", Path.Combine(this.root, "artifacts"));
            Environment.SetEnvironmentVariable("BM_AgentWorkingDirectory", Path.Combine(this.root, "agent"));
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("BM_ArtifactsBasePath", null);
            Environment.SetEnvironmentVariable("BM_AgentWorkingDirectory", null);
            if (Directory.Exists(this.root))
                Directory.Delete(this.root, true);
        }

        [Theory]
        [InlineData(false, false, "a.txt,sub/b.dll,empty/")]
        [InlineData(true, false, "a.txt,sub/b.dll,empty/,stale.txt")]
        [InlineData(false, true, "Site.zip")]
        public async Task CreateArtifact_ThenDeployArtifact_UnpacksClearsOrCopiesTheZip(bool doNotClear, bool asZip, string expected)
        {
            var source = this.Dir("src", "a.txt", "sub/b.dll", "empty/");
            var target = this.Dir("dst", "stale.txt");

            var status = await new Plans()
                .Group("Build", "Server_Id", 1, "Server_Name", "Local")
                .Action(new CreateArtifactAction { ArtifactName = "Site", OverriddenSourceDirectory = source })
                .Action(new DeployArtifactAction { ArtifactName = "Site", OverriddenTargetDirectory = target, DoNotClearTargetDirectory = doNotClear, DeployAsZipFile = asZip })
                .RunAsync();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Equal(expected.Split(',').OrderBy(e => e), this.List(target));
            Assert.Contains("[Create Site artifact", Plans.Log);
            Assert.Contains("[Deploy Site artifact", Plans.Log);
            Assert.Single(StoredProcs.Table<Data.Tables.Artifacts>(), a => a.Artifact_Name == "Site" && a.Execution_Id == 1);
        }

        [Theory]
        [InlineData("Local", "There were no files or directories captured")]
        [InlineData(null, "Server context is required to create an artifact.")]
        public async Task CreateArtifact_WarnsOnNoMatchesAndFailsWithoutServer(string server, string message)
        {
            var status = await new Plans()
                .Group("Build", "Server_Name", server, "Server_Id", server == null ? null : 1)
                .Action(new CreateArtifactAction { ArtifactName = "Empty", OverriddenSourceDirectory = this.Dir("src") })
                .RunAsync();

            Assert.Equal(server == null ? ExecutionStatus.Failed : ExecutionStatus.Succeeded, status);
            Assert.Contains(message, Plans.Log);
        }

        [Fact]
        public async Task Artifact_OfANamedDeployable_IsRecordedAndDeployedUnderItsId()
        {
            var source = this.Dir("src", "a.txt");
            var target = this.Dir("dst");
            var script = $"for server Local\n{{\n    Create-Artifact Named (Deployable: Web, From: \"{source}\");\n    for deployable Web\n    {{\n        Deploy-Artifact (Name: Named, To: \"{target}\");\n    }}\n}}\n";

            var status = await new Plans().RunAsync(script: script);

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Equal(new[] { "a.txt" }, this.List(target));
            Assert.Single(StoredProcs.Table<Data.Tables.Artifacts>(), a => a.Artifact_Name == "Named" && a.Deployable_Id == 5);
        }

        [Fact]
        public async Task DeployArtifact_SkipsEntriesOutsideTheTarget()
        {
            var zip = Util.Artifacts.GetFullArtifactPath(CoreExConfig.ArtifactsBasePath, 1, "1.0", "3", 0, "Evil");
            Directory.CreateDirectory(Path.GetDirectoryName(zip));
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                archive.CreateEntry("../x");
                archive.CreateEntry("ok.txt");
            }

            var target = this.Dir("out/dst");
            var status = await new Plans()
                .Group("Deploy", "Server_Id", 1, "Server_Name", "Local")
                .Action(new DeployArtifactAction { ArtifactName = "Evil", OverriddenTargetDirectory = target })
                .RunAsync();

            Assert.Equal(ExecutionStatus.Failed, status);
            Assert.Equal(new[] { "ok.txt" }, this.List(target));
            Assert.False(File.Exists(Path.Combine(this.root, "out", "x")));
            Assert.Contains("Skipping entry ../x", Plans.Log);
        }

        [Theory]
        [InlineData("Deploy", "Web", "Main", "site.config", "two-v1")]
        [InlineData("Deploy", null, "Main", "main.config", "one")]
        [InlineData("Deploy", null, "other.config", "other.config", "three")]
        [InlineData("Deploy", null, "missing", null, null)]
        [InlineData("Export", "Web", "Main", "out.config", "two-v1")]
        [InlineData("Export", null, "other.config", "out.config", "three")]
        [InlineData("Export", null, "missing", null, null)]
        public async Task ConfigFile_IsChosenByDeployableNameOrPathAndVersion(string kind, string deployable, string name, string file, string text)
        {
            var target = kind == "Deploy" ? this.Dir("dst") : Path.Combine(this.root, "new", "dst");
            ActionBase action = kind == "Deploy"
                ? new DeployConfigurationFileAction { ConfigurationFileName = name, InstanceName = "Prod", OverriddenSourceDirectory = target }
                : new ExportConfigurationFileAction { ConfigurationFileName = name, InstanceName = "Prod", OverriddenSourceDirectory = target, CustomFileName = "out.config" };
            var plans = new Plans();
            foreach (var (id, number, content) in new[] { (1, 1, "one"), (2, 1, "two-v1"), (2, 2, "two-v2"), (3, 1, "old"), (3, 2, "three") })
                plans.Row("ConfigurationFileVersions", "ConfigurationFile_Id", id, "Instance_Name", "Prod", "Version_Number", number, "File_Bytes", content);
            var status = await plans
                .Row("ConfigurationFiles_Extended", "ConfigurationFile_Id", 1, "Application_Id", 1, "ConfigurationFile_Name", "Main", "FilePath_Text", "main.config")
                .Row("ConfigurationFiles_Extended", "ConfigurationFile_Id", 2, "Application_Id", 1, "Deployable_Id", 5, "Deployable_Name", "Web", "ConfigurationFile_Name", "Main", "FilePath_Text", "site.config")
                .Row("ConfigurationFiles_Extended", "ConfigurationFile_Id", 3, "Application_Id", 1, "ConfigurationFile_Name", "Other", "FilePath_Text", "other.config")
                .Row("ReleaseConfigurationFiles", "Application_Id", 1, "Release_Number", "1.0", "ConfigurationFile_Id", 2, "Version_Number", 1)
                .Group("Config", "Server_Id", 1, "Server_Name", "Local", "Deployable_Name", deployable, "Deployable_Id", deployable == null ? null : 5)
                .Action(action)
                .RunAsync();

            Assert.Contains("[" + kind + " " + name + " (Prod)", Plans.Log);
            if (file == null)
            {
                Assert.Equal(ExecutionStatus.Failed, status);
                Assert.Contains("Could not find missing configuration file.", Plans.Log);
                return;
            }

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Equal(new[] { file }, this.List(target));
            Assert.Equal(text, File.ReadAllText(Path.Combine(target, file)));
        }

        [Theory]
        [InlineData("Local", "a.txt,keep.dll,sub/c.txt")]
        [InlineData("Nowhere", "keep.dll,stale.txt")]
        public async Task TransferFiles_CopiesMatchingFilesAndDeletesWhatTheSourceLacks(string targetServer, string expected)
        {
            var source = this.Dir("src", "a.txt", "b.dll", "sub/c.txt", "skip.txt");
            var target = this.Dir("dst", "keep.dll", "stale.txt");

            var status = await new Plans()
                .Group("Copy", "Server_Id", 1, "Server_Name", "Local")
                .Action(new TransferFilesAction { SourceDirectory = source, TargetDirectory = target, IncludeFileMasks = new[] { "*.txt", "!skip.txt" }, DeleteTarget = true }, "Server_Name", "Local", "Target_Server_Name", targetServer)
                .RunAsync();

            Assert.Equal(targetServer == "Local" ? ExecutionStatus.Succeeded : ExecutionStatus.Failed, status);
            Assert.Equal(expected.Split(','), this.List(target));
            Assert.Contains("[Transfer ", Plans.Log);
        }

        [Theory]
        [InlineData(CommandLineSuccessExitCode.EqualZero, "exit 0", false, true)]
        [InlineData(CommandLineSuccessExitCode.EqualZero, "exit 3", false, false)]
        [InlineData(CommandLineSuccessExitCode.LessThanZero, "exit 3", false, false)]
        [InlineData(CommandLineSuccessExitCode.GreaterThanZero, "exit 3", false, true)]
        [InlineData(CommandLineSuccessExitCode.GreaterThanZero, "exit 0", false, false)]
        [InlineData(CommandLineSuccessExitCode.GreaterThanZeroOrEqual, "exit 0", false, true)]
        [InlineData(CommandLineSuccessExitCode.Ignore, "exit 3", false, true)]
        [InlineData(CommandLineSuccessExitCode.EqualZero, "echo oops >&2", false, false)]
        [InlineData(CommandLineSuccessExitCode.EqualZero, "echo oops >&2", true, true)]
        public async Task ExecuteProcess_JudgesExitCodeAndErrorLines(CommandLineSuccessExitCode rule, string script, bool doNotFailOnError, bool succeeds)
        {
            var status = await new Plans()
                .Group("Run", "Server_Id", 1, "Server_Name", "Local")
                .Action(new CommandLineAction { ExePath = "/bin/sh", Arguments = "-c \"pwd; " + script + "\"", OverriddenSourceDirectory = this.root, SuccessExitCode = rule, DoNotFailOnStandardError = doNotFailOnError })
                .RunAsync();

            Assert.Equal(succeeds ? ExecutionStatus.Succeeded : ExecutionStatus.Failed, status);
            Assert.Contains("[Execute /bin/sh", Plans.Log);
            Assert.Contains(this.root, Plans.Log);
        }

        [Fact]
        public async Task Sleep_WaitsItsSeconds()
        {
            var watch = Stopwatch.StartNew();
            var status = await new Plans().Group("Wait").Action(new SleepAction { SecondsToSleep = "1" }).RunAsync();
            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 10000);
            Assert.Contains("[Sleep for 1 seconds", Plans.Log);
            Assert.Contains("Done sleeping.", Plans.Log);
        }

        [Theory]
        [InlineData("200", null, true)]
        [InlineData("404", null, false)]
        [InlineData("404", "500-599", true)]
        [InlineData("503", "404, 500:599", false)]
        public async Task HttpGet_SendsLogsStoresBodyAndJudgesStatusCodes(string code, string errorCodes, bool succeeds)
        {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            using (var http = new HttpListener())
            {
                http.Prefixes.Add($"http://127.0.0.1:{port}/");
                http.Start();
                var serve = http.GetContextAsync().ContinueWith(t =>
                {
                    t.Result.Response.StatusCode = int.Parse(code);
                    t.Result.Response.Close(Encoding.UTF8.GetBytes("got-" + t.Result.Request.HttpMethod), false);
                });

                var status = await new Plans()
                    .Group("Call", "Server_Id", 1, "Server_Name", "Local")
                    .Action(new HttpGetAction { Url = $"http://127.0.0.1:{port}/{code}", HttpMethod = "POST", ErrorStatusCodes = errorCodes, LogResponseBody = true, SaveResponseBodyAsVariable = true })
                    .Action(new CommandLineAction { ExePath = "/bin/echo", Arguments = "body %HttpResponseBody%" })
                    .RunAsync();
                await serve;

                Assert.Equal(succeeds ? ExecutionStatus.Succeeded : ExecutionStatus.Failed, status);
                Assert.Contains($"[POST http://127.0.0.1:{port}/{code}", Plans.Log);
                Assert.Contains($"Server responded with status code {code}.", Plans.Log);
                Assert.Contains("Response body: got-POST", Plans.Log);
                if (succeeds)
                    Assert.Contains("body got-POST", Plans.Log);
            }
        }

        private string Dir(string name, params string[] entries)
        {
            var path = Path.Combine(this.root, name);
            Directory.CreateDirectory(path);
            foreach (var entry in entries)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, entry)));
                if (!entry.EndsWith("/"))
                    File.WriteAllText(Path.Combine(path, entry), entry);
            }

            return path;
        }

        private string[] List(string path)
        {
            return Directory.GetFileSystemEntries(path, "*", SearchOption.AllDirectories)
                .Where(e => File.Exists(e) || !Directory.EnumerateFileSystemEntries(e).Any())
                .Select(e => Path.GetRelativePath(path, e).Replace('\\', '/') + (Directory.Exists(e) ? "/" : string.Empty))
                .OrderBy(e => e)
                .ToArray();
        }
    }
}
