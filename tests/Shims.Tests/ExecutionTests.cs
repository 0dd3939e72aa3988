/*
 * Runs legacy deployment plans end to end through the Plans builder, then checks the returned
 * status and the text collected in Plans.Log. Group rows and action rows take column/value pairs.
 * Each test varies one column, such as a retry count, failure handling, server or predicate. It
 * then looks for a marker line in the log to tell whether a step ran. Shell steps run /bin/sh, and
 * TestAction is a minimal legacy action.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Shims.Tests
{
    /// <summary>
    /// The tests expect a message at Error level to fail the step. The " on server" suffix appears
    /// only when Context is not null, so tests use it to tell whether a server context was given.
    /// </summary>
    public sealed class TestAction : AgentBasedActionBase
    {
        public string Text { get; set; }
        public bool Fail { get; set; }

        protected override void Execute()
        {
            this.Log(this.Fail ? MessageLevel.Error : MessageLevel.Information, this.Text + (this.Context != null ? " on server" : ""));
        }
    }

    public sealed class ExecutionTests
    {
        /// <summary>
        /// Each row holds the group's column/value pairs, whether "group ran" should be logged, and
        /// the expected status. An inactive group, a TrueOnRollback predicate or a deployable other
        /// than Web skips the group, yet the run succeeds. Server 9 named Nowhere fails the run
        /// without running the group.
        /// </summary>
        public static TheoryData<object[], bool, string> GroupContexts => new TheoryData<object[], bool, string>
        {
            { new object[] { "Active_Indicator", "N" }, false, ExecutionStatus.Succeeded },
            { new object[] { "Predicate_Configuration", PersistedObject.Serialize(new RollbackPredicate { TrueOnRollback = true }) }, false, ExecutionStatus.Succeeded },
            { new object[] { "Predicate_Configuration", PersistedObject.Serialize(new RollbackPredicate()) }, true, ExecutionStatus.Succeeded },
            { new object[] { "Deployable_Name", "Other" }, false, ExecutionStatus.Succeeded },
            { new object[] { "Deployable_Name", "Web" }, true, ExecutionStatus.Succeeded },
            { new object[] { "Server_Id", 1, "Server_Name", "Local" }, true, ExecutionStatus.Succeeded },
            { new object[] { "Server_Id", 9, "Server_Name", "Nowhere" }, false, ExecutionStatus.Failed },
        };

        /// <summary>
        /// The command is placed between double quotes without escaping, so callers pass commands
        /// that contain no double quotes.
        /// </summary>
        private static CommandLineAction Shell(string command) => new CommandLineAction { ExePath = "/bin/sh", Arguments = "-c \"" + command + "\"", OverriddenSourceDirectory = Path.GetTempPath() };

        [Theory]
        [InlineData(null, false, ExecutionStatus.Failed)]
        [InlineData("LogFailureAsWarning_Indicator", true, ExecutionStatus.Succeeded)]
        [InlineData("ResumeNextOnFailure_Indicator", true, ExecutionStatus.Failed)]
        public async Task FailingStep_StopsOrIsCaught(string column, bool nextRuns, string expected)
        {
            // With no column, the step gets Retry_Count 0 and no handling, so the run fails before
            // the echo step. LogFailureAsWarning lets the next step run and the run succeed.
            // ResumeNextOnFailure runs the next step, but the run still ends Failed.
            var status = await new Plans().Group("G", "Server_Id", 1, "Server_Name", "Local")
                .Action(Shell("exit 1"), column ?? "Retry_Count", column == null ? (object)0 : "Y")
                .Action(Shell("echo next step"))
                .RunAsync();

            Assert.Equal(expected, status);
            Assert.Equal(nextRuns, Plans.Log.Contains("next step"));
        }

        [Fact]
        public async Task Retry_RunsAFailingStepAgain()
        {
            // The marker does not exist yet. The first attempt creates it and exits 1, and the
            // single retry from Retry_Count 1 finds it and exits 0.
            var marker = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var status = await new Plans().Group("G", "Server_Id", 1, "Server_Name", "Local")
                .Action(Shell($"test -f {marker} || {{ touch {marker}; exit 1; }}"), "Retry_Count", 1)
                .RunAsync();

            // The file is deleted before the assertion, so it is removed even if the check fails.
            File.Delete(marker);
            Assert.Equal(ExecutionStatus.Succeeded, status);
        }

        [Theory]
        [MemberData(nameof(GroupContexts))]
        public async Task GroupContexts_RunOrSkipTheGroup(object[] columns, bool runs, string expected)
        {
            var status = await new Plans().Group("G", columns)
                .Action(new TestAction { Text = "group ran" })
                .RunAsync();

            Assert.Equal(expected, status);
            Assert.Equal(runs, Plans.Log.Contains("group ran"));
        }

        [Theory]
        [InlineData(false, 1, ExecutionStatus.Succeeded)]
        [InlineData(false, null, ExecutionStatus.Succeeded)]
        [InlineData(true, 1, ExecutionStatus.Failed)]
        public async Task LegacyAction_RunsAndLogsIntoItsScope(bool fail, object serverId, string expected)
        {
            // With Server_Id null there is no server context, so the text is expected bare at the
            // start of a line instead of "legacy on server".
            var status = await new Plans().Group("G", "Server_Id", serverId, "Server_Name", "Local")
                .Action(new TestAction { Text = "legacy", Fail = fail })
                .RunAsync();

            Assert.Equal(expected, status);
            Assert.Contains("[TestAction]\n", Plans.Log);
            Assert.Contains(serverId != null ? "legacy on server" : "\nlegacy", Plans.Log);
        }

        [Fact]
        public async Task LegacyAction_WhoseContextFailsToStart_LogsTheError()
        {
            // GetTempFileName creates a file, so the target directory path names an existing file.
            // The test expects the resulting IOException to be logged and the run to fail.
            var file = Path.GetTempFileName();
            var status = await new Plans().Group("G", "Server_Id", 1, "Server_Name", "Local")
                .Action(new TestAction { Text = "legacy", OverriddenTargetDirectory = file })
                .RunAsync();

            File.Delete(file);
            Assert.Equal(ExecutionStatus.Failed, status);
            Assert.Contains("Unhandled exception: System.IO.IOException", Plans.Log);
        }

        [Fact]
        public async Task LegacyAction_WithOnlyItsTargetOverridden_KeepsTheWorkingFiles()
        {
            // The first and third steps use the default working directory. The final cat succeeds
            // only if the legacy step, with just its target overridden, left kept.txt in place.
            var target = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(target, "out.txt"), "out");
            var status = await new Plans().Group("G", "Server_Id", 1, "Server_Name", "Local")
                .Action(new CommandLineAction { ExePath = "/bin/sh", Arguments = "-c \"echo kept > kept.txt\"" })
                .Action(new TestAction { Text = "legacy", OverriddenTargetDirectory = target })
                .Action(new CommandLineAction { ExePath = "/bin/sh", Arguments = "-c \"cat kept.txt\"" })
                .RunAsync();

            Directory.Delete(target, true);
            Assert.Equal(ExecutionStatus.Succeeded, status);
        }

        [Fact]
        public async Task GlobalVariables_AreEvaluatedInArguments()
        {
            // Greeting has a global value and a value for application 1. Both the shell argument
            // and the legacy property are expected to get the application's "app hello".
            var status = await new Plans()
                .Row("VariableValues", "Variable_Name", "Greeting", "Value_Text", "hello")
                .Row("VariableValues", "Variable_Name", "Greeting", "Value_Text", "app hello", "Application_Id", 1)
                .Group("G", "Server_Id", 1, "Server_Name", "Local")
                .Action(Shell("echo said ${Greeting}"))
                .Action(new TestAction { Text = "legacy ${Greeting}" })
                .RunAsync();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Contains("said app hello", Plans.Log);
            Assert.Contains("legacy app hello", Plans.Log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ExecutionTempDirectory_IsDeletedWhenConfigured(bool unique)
        {
            var agent = Directory.CreateTempSubdirectory().FullName;
            // These settings are process-wide, so they are cleared in finally to keep later tests
            // from inheriting them.
            Environment.SetEnvironmentVariable("BM_AgentWorkingDirectory", agent);
            Environment.SetEnvironmentVariable("BM_UseUniqueExecutionTempDirectory", unique.ToString());
            try
            {
                await new Plans().Group("G", "Server_Id", 1, "Server_Name", "Local").Action(Shell("echo x")).RunAsync();

                // With unique temp directories on, the run's _E1 folder under the agent directory
                // is expected to be gone afterwards. With the setting off, the folder should
                // remain.
                Assert.Equal(!unique, Directory.Exists(Path.Combine(agent, "_E1")));
            }
            finally
            {
                Environment.SetEnvironmentVariable("BM_AgentWorkingDirectory", null);
                Environment.SetEnvironmentVariable("BM_UseUniqueExecutionTempDirectory", null);
            }
        }

        [Fact]
        public async Task Cancel_EndsALongSleepAsFailed()
        {
            // Cancels the executer 500 ms after the start, long before the 30-second sleep ends.
            var run = new Plans().Group("G").Action(new SleepAction { SecondsToSleep = "30" })
                .RunAsync(executer => Task.Delay(500).ContinueWith(t => executer.Cancel()));

            // WhenAny against a 5-second delay checks that cancelling ended the run early rather
            // than after the full sleep.
            Assert.Same(run, await Task.WhenAny(run, Task.Delay(5000)));
            Assert.Equal(ExecutionStatus.Failed, await run);
        }
    }
}
