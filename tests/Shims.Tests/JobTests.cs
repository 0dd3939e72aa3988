/*
 * Checks a whole legacy plan in two ways. One test imports a plan with a converted command line,
 * an artifact action and an action whose type cannot be loaded. The other runs a plan built with
 * the same builder.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions.Artifacts;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Xunit;

namespace Privobex.BuildMaster.Shims.Tests
{
    public sealed class JobTests
    {
        [Fact]
        public void ImportDeploymentPlan_ConvertsActionsAndLogsWarnings()
        {
            // %RELNO% becomes $ReleaseNumber, with a log message naming it. The third action names
            // a type in an assembly called Nowhere. Its import is expected to log an exception for
            // action 3, and the script to fall back to Execute-LegacyAction.
            var plan = new Plans()
                .Group("Build", "Server_Id", 1, "Server_Name", "Local")
                .Action(new CommandLineAction { ExePath = "/bin/echo", Arguments = "%RELNO%" }, "Retry_Count", 2)
                .Action(new CreateArtifactAction { ArtifactName = "Site" })
                .Action("<Unknown.Action Assembly=\"Nowhere\"><Properties /></Unknown.Action>")
                .Import();

            Assert.Contains("for server Local", plan.Script);
            Assert.Contains("with retry = 2", plan.Script);
            Assert.Contains("Execute-Process", plan.Script);
            Assert.Contains("Arguments: $ReleaseNumber", plan.Script);
            Assert.Contains("Create-Artifact Site", plan.Script);
            Assert.Contains("Execute-LegacyAction", plan.Script);
            Assert.Contains(plan.Log, m => m.Message.Contains("%RELNO%"));
            Assert.Contains(plan.Log, m => m.Message.Contains("exception occurred trying to import action 3"));
        }

        [Fact]
        public async Task ImportedPlan_RunsAndLogsItsSteps()
        {
            // The path is random and not created beforehand. The run is expected to succeed and
            // log the echo with %RELNO% replaced by 1.0.
            var directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var status = await new Plans()
                .Group("Build", "Server_Id", 1, "Server_Name", "Local")
                .Action(new CommandLineAction { ExePath = "/bin/sh", Arguments = "-c \"echo built %RELNO%\"", OverriddenSourceDirectory = directory })
                .RunAsync();

            Assert.Equal(ExecutionStatus.Succeeded, status);
            Assert.Contains("[Build", Plans.Log);
            Assert.Contains("built 1.0", Plans.Log);
        }
    }
}
