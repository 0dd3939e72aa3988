/*
 * Checks deployment actions that go through providers: database backup, change scripts, script
 * packaging, source control, issue tracking and manual tasks. Each test builds a one-plan run with
 * Plans and asserts on its status, on the files written, on StoredProcs tables and on Plans.Log.
 * The provider classes at the end of the file write into a per-test temporary folder or append to
 * the static TestIssue.Calls list. State is shared through statics and an environment variable, so
 * test parallelization is turned off at the assembly level in Plans.cs. Manual-task tests run the
 * plan alongside a helper that polls for the task row and then completes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Extensibility.Actions.Files;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Extensibility.Actions.IssueTracking;
using Privobex.BuildMaster.Extensibility.Actions.SourceControl;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.IssueTrackerConnections;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.Database;
using Privobex.BuildMaster.Extensibility.Providers.IssueTracking;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Shims.Tests
{
    public sealed class ProviderOperationTests
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own empty folder.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public ProviderOperationTests()
        {
            // StoredProcs and TestIssue.Calls are static, so both are emptied before each test.
            StoredProcs.Reset();
            TestIssue.Calls.Clear();
            // Lets the manual-task tests resolve the principals "ann", "bob", "ops" and "empty".
            WebUserContext.UserDirectories[1] = new TestDirectory();
        }

        [Fact]
        public async Task BackupDatabase_BacksUpThroughTheAgentJobIntoTheWorkingFolder()
        {
            // BackupPath is relative, so main.bak reaches this.dir only through the transfer step.
            // Its content "Main" shows that BackupDatabase received DbName.
            var status = await this.Plan(new TestDatabase { Folder = this.dir })
                .Action(new BackupDatabaseAction { ProviderName = "P", DbName = "Main", BackupPath = "main.bak" })
                .Action(new TransferFilesAction { TargetDirectory = this.dir, IncludeFileMasks = new[] { "main.bak" } })
                .RunAsync();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Equal("Main", File.ReadAllText(this.P("main.bak")));
            Assert.Contains("Backup complete.", Plans.Log);
        }

        [Fact]
        public async Task ExecuteChangeScripts_RunsAndRecordsScriptsUpToTheRelease()
        {
            // InitializeDatabase creates history.txt. Of the two scripts, with numeric releases 1
            // and 2, only the first is expected to run for release "1.0". Its detail text "s1 ran"
            // comes from ExecuteChangeScript.
            var status = await this.Plan(new TestDatabase { Folder = this.dir })
                .Action(new ExecuteDatabaseChangeScriptsAction { ProviderName = "P", InitializeDatabase = true })
                .Row("DatabaseChangeScripts", Script(1, 1, "ok"))
                .Row("DatabaseChangeScripts", Script(2, 2, "ok"))
                .RunAsync();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            var result = Assert.Single(StoredProcs.Table<DatabaseChangeScriptExecutions>());
            Assert.True(result.Success_Indicator && result.Script_Id == 1 && result.DatabaseProvider_Id == 1 && result.ExecutionDetails_Text == "s1 ran");
        }

        [Fact]
        public async Task ExecuteChangeScripts_SkipsScriptsRunAndStopsAtAFailure()
        {
            // An existing history file makes the database count as initialized and reports script
            // 1 as already run. Script 2 then fails, and script 3 must not run, so the only
            // execution row is the failed one for script 2.
            File.WriteAllText(this.P("history.txt"), "1\n");
            var plans = this.Plan(new TestDatabase { Folder = this.dir }).Action(new ExecuteDatabaseChangeScriptsAction { ProviderName = "P" });
            plans.Row("DatabaseChangeScripts", Script(1, 1, "ok")).Row("DatabaseChangeScripts", Script(2, 1, "FAIL")).Row("DatabaseChangeScripts", Script(3, 1, "ok"));

            Assert.Equal(ExecutionStatus.Failed, await plans.RunAsync());
            var result = Assert.Single(StoredProcs.Table<DatabaseChangeScriptExecutions>());
            Assert.True(!result.Success_Indicator && result.Script_Id == 2);
        }

        [Fact]
        public async Task CreateDatabaseUpdater_WritesThePackage()
        {
            File.WriteAllText(Directory.CreateDirectory(this.P("extra")).FullName + "/more.sql", "select 2");

            // The plan's provider lacks change-script support; ProviderType instead names
            // TestDatabase, which implements IChangeScriptProvider. The extra folder supplies
            // more.sql through IncludeAdditionalScriptFiles.
            var status = await this.Plan(new PlainDatabase())
                .Action(new PackageChangeScriptsAction { ProviderType = typeof(TestDatabase).AssemblyQualifiedName, ExecutableName = this.P("db.zip"), IncludeAdditionalScriptFiles = true, OverriddenSourceDirectory = this.P("extra") })
                .Row("DatabaseChangeScripts", Script(1, 1, "select 1"))
                .RunAsync();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Equal(new[] { "db.zip" }, Directory.GetFileSystemEntries(this.dir).Select(Path.GetFileName));
            // The expected entry order is the manifest first, then scripts by id, then additional
            // files.
            using (var zip = ZipFile.OpenRead(this.P("db.zip")))
                Assert.Equal(new[] { "package.xml", "scripts/1", "files/more.sql" }, zip.Entries.Select(e => e.FullName));
        }

        [Fact]
        public async Task SourceControl_GetsLatestLabelsAndGetsLabeled()
        {
            // trunk is the source. work starts with stale.txt, so ClearTargetDirectory is checked
            // by only a.txt remaining.
            File.WriteAllText(Directory.CreateDirectory(this.P("trunk")).FullName + "/a.txt", "a");
            File.WriteAllText(Directory.CreateDirectory(this.P("work")).FullName + "/stale.txt", "old");

            // LabelingSource copies trunk to labels/v1 to apply a label and copies labels/v1 to v1
            // to get it. The log check relies on the "Copied ... to ..." message from Copy.
            var status = await this.Plan(new LabelingSource { Folder = this.dir })
                .Action(new GetLatestAction { ProviderName = "P", SourcePath = "trunk", OverriddenTargetDirectory = this.P("work"), ClearTargetDirectory = true })
                .Action(new ApplyLabelAction { ProviderName = "P", SourcePath = "trunk", UserDefinedLabel = "v1" })
                .Action(new GetLabeledAction { ProviderName = "P", SourcePath = "trunk", UserDefinedLabel = "v1", OverriddenTargetDirectory = this.P("v1") })
                .RunAsync();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Equal(new[] { "a.txt" }, Directory.GetFiles(this.P("work")).Select(Path.GetFileName));
            Assert.True(File.Exists(this.P("v1/a.txt")));
            Assert.Contains("Copied " + this.P("labels/v1"), Plans.Log);
        }

        /// <summary>
        /// The plan's provider P is PlainDatabase, which has no backup or change-script support. Db
        /// is a TestDatabase whose folder has no history.txt, so it is uninitialized. Scm is a
        /// TestSource without ILabelingProvider, and "Nope" names no provider. The updater case
        /// names TestSource, which has no change-script support.
        /// </summary>
        [Theory]
        [InlineData("backup", "support performing")]
        [InlineData("scripts", "support executing")]
        [InlineData("unknown", "Invalid database")]
        [InlineData("init", "not been initialized")]
        [InlineData("updater", "Could not find installed")]
        [InlineData("label", "support labeling")]
        [InlineData("labeled", "support labeling")]
        [InlineData("latest", "Invalid source control")]
        public async Task ProviderErrors_FailTheStep(string step, string error)
        {
            var status = await this.Plan(new PlainDatabase())
                .Row("Providers", Provider(2, "Db", new TestDatabase { Folder = this.dir }))
                .Row("Providers", Provider(3, "Scm", new TestSource()))
                .Row("DatabaseChangeScripts", Script(1, 1, "ok"))
                .Action(step switch
                {
                    "backup" => new BackupDatabaseAction { ProviderName = "P" },
                    "scripts" => new ExecuteDatabaseChangeScriptsAction { ProviderName = "P" },
                    "unknown" => new BackupDatabaseAction { ProviderName = "Nope" },
                    "init" => new ExecuteDatabaseChangeScriptsAction { ProviderName = "Db" },
                    "updater" => new PackageChangeScriptsAction { ProviderType = typeof(TestSource).AssemblyQualifiedName, ExecutableName = this.P("db.zip") },
                    "label" => new ApplyLabelAction { ProviderName = "Scm" },
                    "labeled" => new GetLabeledAction { ProviderName = "Scm" },
                    _ => (object)new GetLatestAction { ProviderName = "Nope" }
                })
                .RunAsync();

            Assert.Equal(ExecutionStatus.Failed, status);
            Assert.Contains(error, Plans.Log);
        }

        /// <summary>
        /// connection sets a TestIssueTracker on the application, legacy points it at provider 2,
        /// and server leaves both unset so the Issues table is used. With issue 1 Open and issue 2
        /// Resolved, the expected results are: a comment on issue 1 plus close-all; appends to 1
        /// and closes of both; or only table issue 1 closed at build 3.
        /// </summary>
        [Theory]
        [InlineData("connection", "comment 1.0 1 Done|close all 1.0")]
        [InlineData("legacy", "append 1 Done|close 1|close 2")]
        [InlineData("server", "#1@3")]
        public async Task IssueTracking_TakesThePathTheApplicationNames(string path, string calls)
        {
            var plans = new Plans()
                .Row("Providers", Provider(2, "Tracker", new TestIssueProvider()))
                .Row("Issues", "Issue_Id", 1, "Application_Id", 1, "Release_Number", "1.0")
                .Row("Issues", "Issue_Id", 2, "Application_Id", 1, "Release_Number", "1.0", "Closed_Indicator", "Y")
                .Row("Issues", "Issue_Id", 3, "Application_Id", 1, "Release_Number", "1.0", "BuildMasterIssue_Indicator", "N")
                .Group("Issues")
                .Action(new AppendIssueDescriptionAction { TextToAppend = "Done", StatusFilter = "open" })
                .Action(new CloseIssuesAction());

            // The application row is changed after import but before execution, so the run sees
            // the chosen tracking path.
            var status = await plans.RunAsync(executer =>
            {
                var application = StoredProcs.Table<Applications_Extended>()[0];
                if (path == "connection")
                    application.IssueTrackerConnection_Configuration = PersistedObject.Serialize(new TestIssueTracker());
                else if (path == "legacy")
                    application.IssueTracking_Provider_Id = 2;
            });

            Assert.Equal(ExecutionStatus.Succeeded, status);
            // Table closures, as "#id@build", follow the recorded provider calls in the compared
            // string.
            var closed = StoredProcs.Table<Issues>().Where(i => i.Closed_Build_Number != null).Select(i => $"#{i.Issue_Id}@{i.Closed_Build_Number}");
            Assert.Equal(calls, string.Join("|", TestIssue.Calls.Concat(closed)));
            // Only TestIssueProvider.GetIssues logs "issues of", so this tells the legacy path
            // apart.
            Assert.Equal(path == "legacy", Plans.Log.Contains("issues of 1.0"));
        }

        [Fact]
        public async Task Manual_RecordsTheTaskAndWaits()
        {
            // Started first because it waits for the task row that the run creates. The 9-second
            // limit keeps a wait that never ends from hanging the test.
            var completion = CompleteTaskAsync();
            var status = await Manual("ann").RunAsync().WaitAsync(TimeSpan.FromSeconds(9));
            await completion;

            Assert.Equal(ExecutionStatus.Succeeded, status);
            var task = Assert.Single(StoredProcs.Table<ExecutionManualActions>());
            Assert.Equal("ann Deploy Copy", $"{task.Assigned_Principal_Name} {task.Task_Name} {task.Task_Description}");
            Assert.Contains("[Wait for ann to complete task Deploy and do not send email notifications]", Plans.Log);
            Assert.Contains("marked complete by \"carl\"", Plans.Log);
        }

        [Theory]
        [InlineData("nobody")]
        [InlineData("empty")]
        public async Task Manual_NobodyToAssign_Fails(string principal)
        {
            var status = await Manual(principal).RunAsync();

            Assert.Equal(ExecutionStatus.Failed, status);
            Assert.Contains($"\"{principal}\" assigned to the \"Deploy\" task could not be found", Plans.Log);
            Assert.Empty(StoredProcs.Table<ExecutionManualActions>());
        }

        [Fact]
        public async Task Manual_CancelEndsTheWait()
        {
            // Starts completed so the later await works even if setup never ran.
            var cancel = Task.CompletedTask;
            // Passing null only waits for the task row without completing it; then the executer is
            // cancelled, which must end the run as Failed.
            var status = await Manual("ann").RunAsync(executer => cancel = CompleteTaskAsync(null).ContinueWith(t => executer.Cancel())).WaitAsync(TimeSpan.FromSeconds(9));
            await cancel;

            Assert.Equal(ExecutionStatus.Failed, status);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Manual_EmailsMembersWithAddresses_OrWarns(bool listening)
        {
            // Port 0 takes any free port, which is then published through the process-wide
            // BM_SmtpPort variable.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("BM_SmtpPort", ((IPEndPoint)listener.LocalEndpoint).Port.ToString());
            var mail = listening ? ReceiveMailAsync(listener) : Task.FromResult<string>(null);
            // Stopping the listener makes the connection fail, which must produce the send-failure
            // log instead of an email.
            if (!listening)
                listener.Stop();
            var completion = CompleteTaskAsync();

            // The group "ops" has ann, with an address, and bob, without one, so the warning about
            // bob is expected in both cases.
            var status = await Manual("ops", true).RunAsync().WaitAsync(TimeSpan.FromSeconds(9));
            await completion;
            var text = await mail.WaitAsync(TimeSpan.FromSeconds(9));
            listener.Stop();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Contains("Manual task is assigned to \"bob\", but no email address", Plans.Log);
            Assert.Equal(!listening, Plans.Log.Contains("Could not send manual task notification email to user or users \"ann@"));
            if (listening)
            {
                Assert.Contains("RCPT TO:<ann@example.test>", text);
                Assert.Contains("Content-ID: <BuildMasterLogo>", text);
                // Takes the text after the first base64 part header, up to the next MIME boundary,
                // removes the line breaks and decodes it as UTF-8 HTML. The check that no "$" is
                // present follows on it.
                var html = Encoding.UTF8.GetString(Convert.FromBase64String(text.Split("base64\r\n\r\n")[1].Split("\r\n--")[0].Replace("\r\n", "")));
                Assert.Contains("attention: Deploy</h2>", html);
                Assert.DoesNotContain("$", html);
            }
        }

        private string P(string name) => Path.Combine(this.dir, name);

        /// <summary>
        /// Type code is "S" for source control, "D" for database and "I" for anything else, checked
        /// in that order.
        /// </summary>
        private static object[] Provider(int id, string name, ProviderBase provider) => new object[] { "Provider_Id", id, "Provider_Name", name, "ProviderType_Code", provider is SourceControlProviderBase ? "S" : provider is DatabaseProviderBase ? "D" : "I", "Provider_Configuration", PersistedObject.Serialize(provider) };

        private static object[] Script(int id, long release, string text) => new object[] { "Script_Id", id, "Application_Id", 1, "Numeric_Release_Number", release, "Script_Name", "s" + id, "Script_Text", text };

        /// <summary>
        /// The manual group has no server columns, unlike the group built by Plan.
        /// </summary>
        private static Plans Manual(string principal, bool email = false) => new Plans().Group("Manual").Action(new ManualAction { TaskName = "Deploy", TaskDescription = "Copy", AssignedToPrincipal = principal, SendEmailNotifications = email });

        /// <summary>
        /// Every provider test uses provider id 1 named "P" on the group "Step" bound to server 1.
        /// </summary>
        private Plans Plan(ProviderBase provider) => new Plans().Row("Providers", Provider(1, "P", provider)).Group("Step", "Server_Id", 1, "Server_Name", "Local");


        private static async Task CompleteTaskAsync(string user = "carl")
        {
            // Polls up to 200 times at 50 ms, about 10 seconds, and continues even if no row
            // appears.
            for (int i = 0; i < 200 && StoredProcs.Table<ExecutionManualActions>().Count == 0; i++)
                await Task.Delay(50);
            if (user != null)
                StoredProcs.Executions_CreateOrUpdateManualAction(1, 1, null, null, null, user).Execute();
        }

        /// <summary>
        /// Answers as a minimal SMTP server: 220 on connect, 354 after DATA and 250 otherwise.
        /// Message lines get no reply until the lone "." that ends them. Returns every line
        /// received before QUIT.
        /// </summary>
        private static async Task<string> ReceiveMailAsync(TcpListener listener)
        {
            using (var client = await listener.AcceptTcpClientAsync())
            {
                var reader = new StreamReader(client.GetStream());
                var writer = new StreamWriter(client.GetStream()) { AutoFlush = true, NewLine = "\r\n" };
                var (text, data) = (string.Empty, false);
                await writer.WriteLineAsync("220 ready");
                for (var line = await reader.ReadLineAsync(); !line.StartsWith("QUIT"); line = await reader.ReadLineAsync())
                {
                    text += line + "\r\n";
                    // data is reassigned inside the expression, so it becomes true on DATA and
                    // false again on the closing ".".
                    if (!data || line == ".")
                        await writer.WriteLineAsync((data = line == "DATA") ? "354 go on" : "250 ok");
                }

                return text;
            }
        }
    }

    /// <summary>
    /// Keeps its state in history.txt under Folder. The file's existence means initialized, and
    /// each line is the id of a script that ran.
    /// </summary>
    [ProviderProperties("TestDb", "")]
    public sealed class TestDatabase : DatabaseProviderBase, IBackupProvider, IChangeScriptProvider
    {
        public string Folder { get; set; }
        private string History => Path.Combine(this.Folder, "history.txt");

        public void BackupDatabase(string databaseName, string destinationPath) => File.WriteAllText(destinationPath, databaseName);
        public bool IsDatabaseInitialized() => File.Exists(this.History);
        public void InitializeDatabase() => File.WriteAllText(this.History, string.Empty);
        public long GetSchemaVersion() => 0;
        public IEnumerable<ChangeScriptHistory> GetChangeHistory() => File.ReadAllLines(this.History).Select(l => new ChangeScriptHistory(int.Parse(l), l));

        public ExecutionResult ExecuteChangeScript(long numericReleaseNumber, int scriptId, string scriptName, string scriptText)
        {
            // A failed script is not appended to history, so it does not count as run.
            if (scriptText == "FAIL")
                return new ExecutionResult(ExecutionResult.Results.Failed, scriptName + " failed");

            File.AppendAllLines(this.History, new[] { scriptId.ToString() });
            return new ExecutionResult(ExecutionResult.Results.Success, scriptName + " ran");
        }
    }

    /// <summary>
    /// Implements no capability interfaces, so actions that need backup or change scripts must
    /// reject it.
    /// </summary>
    [ProviderProperties("PlainDb", "")]
    public sealed class PlainDatabase : DatabaseProviderBase
    {
    }

    /// <summary>
    /// Copies only the top-level files of the source folder, overwriting existing ones, after
    /// creating the target through the agent.
    /// </summary>
    [ProviderProperties("TestScm", "")]
    public class TestSource : SourceControlProviderBase
    {
        public string Folder { get; set; }

        public override void GetLatest(string sourcePath, string targetPath) => this.Copy(Path.Combine(this.Folder, sourcePath), targetPath);

        protected void Copy(string from, string to)
        {
            this.Agent.GetService<IFileOperationsExecuter>().CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            this.Log(MessageLevel.Information, $"Copied {from} to {to}");
        }
    }

    /// <summary>
    /// A label is a copy of the source folder under Folder/labels/&lt;label&gt;.
    /// </summary>
    [ProviderProperties("LabelingScm", "")]
    public sealed class LabelingSource : TestSource, ILabelingProvider
    {
        public void ApplyLabel(string label, string sourcePath) => this.Copy(Path.Combine(this.Folder, sourcePath), Path.Combine(this.Folder, "labels", label));
        public void GetLabeled(string label, string sourcePath, string targetPath) => this.Copy(Path.Combine(this.Folder, "labels", label), targetPath);
    }

    public sealed class TestIssue : IIssueTrackerIssue
    {
        /// <summary>
        /// Shared by every tracker and provider below; the test constructor clears it.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        /// <summary>
        /// The Open and Resolved statuses let a status filter pick out issue 1.
        /// </summary>
        public static readonly TestIssue[] All = { new TestIssue { Id = "1", Status = "Open" }, new TestIssue { Id = "2", Status = "Resolved" } };

        public string Id { get; set; }
        public string Status { get; set; }
    }

    public sealed class TestIssueTracker : IssueTrackerConnectionBase, IIssueCommenter, IIssueCloser
    {
        public override IEnumerable<IIssueTrackerIssue> EnumerateIssues(IssueTrackerConnectionContext context) => TestIssue.All;
        public void AddComment(IssueTrackerConnectionContext context, string issueId, string commentText) => TestIssue.Calls.Add($"comment {context.ReleaseNumber} {issueId} {commentText}");
        public void CloseAllIssues(IssueTrackerConnectionContext context) => TestIssue.Calls.Add("close all " + context.ReleaseNumber);
    }

    public sealed class TestIssueProvider : IssueTrackingProviderBase, IUpdatingProvider
    {
        public bool CanAppendIssueDescriptions => true;
        public bool CanCloseIssues => true;

        public override IssueTrackerIssue[] GetIssues(string releaseNumber)
        {
            // This log line is the one the legacy issue-tracking case checks for.
            this.Log(MessageLevel.Information, "issues of " + releaseNumber);
            return TestIssue.All.Select(i => new IssueTrackerIssue(i.Id, i.Status)).ToArray();
        }

        public void AppendIssueDescription(string issueId, string textToAppend) => TestIssue.Calls.Add($"append {issueId} {textToAppend}");
        public void CloseIssue(string issueId) => TestIssue.Calls.Add("close " + issueId);
    }

    public sealed class TestUser : IUserDirectoryUser
    {
        public string Name { get; set; }
        public string EmailAddress { get; set; }
    }

    /// <summary>
    /// Acts as both the directory and a group principal. "ops" and "empty" resolve to groups; other
    /// names resolve to a listed user or null.
    /// </summary>
    public sealed class TestDirectory : IUserDirectory, IUserDirectoryPrincipal
    {
        private static readonly TestUser[] Users = { new TestUser { Name = "ann", EmailAddress = "ann@example.test" }, new TestUser { Name = "bob" } };

        public string Name { get; set; }

        public IUserDirectoryPrincipal TryGetPrincipal(string principalName) => principalName == "ops" || principalName == "empty" ? new TestDirectory { Name = principalName } : Users.FirstOrDefault(u => u.Name == principalName);
        public IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName) => groupName == "ops" ? Users : new TestUser[0];
    }
}
