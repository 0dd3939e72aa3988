/*
 * Imports legacy plans with Plans().Import() and checks substrings of the generated OtterScript
 * and the messages in the import log, without running anything. Converters and Predicates each
 * pair a legacy action or group predicate with the text it should become. The remaining tests
 * cover how action and group columns wrap statements, and how an action without a converter falls
 * back to Execute-LegacyAction. They also check how parallel groups are awaited.
 */
using System.Linq;
using Privobex.BuildMaster.Extensibility.Actions.Artifacts;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Extensibility.Actions.Files;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Extensibility.Actions.HTTP;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Shims.Tests
{
    public sealed class ImportTests
    {
        public static TheoryData<object, string> Converters => new TheoryData<object, string>
        {
            { new CommandLineAction { ExePath = "x", DoNotFailOnStandardError = true, SuccessExitCode = CommandLineSuccessExitCode.LessThanZero }, "FileName: x|ErrorOutputLogLevel: Information|SuccessExitCode: <0" },
            { new CommandLineAction { ExePath = "x", SuccessExitCode = CommandLineSuccessExitCode.Ignore }, "ErrorOutputLogLevel: Error|SuccessExitCode: ignore" },
            { new DeployArtifactAction { ArtifactName = "Site", DeployAsZipFile = true, DoNotClearTargetDirectory = true, OverriddenTargetDirectory = "/t" }, "Deploy-Artifact|Name: Site|To: /t|DeployAsZipFile: true|DoNotClearTarget: true" },
            { new SleepAction { SecondsToSleep = "5" }, "Sleep|Seconds: 5" },
            { new HttpGetAction { Url = "http://h/", HttpMethod = "POST", SaveResponseBodyAsVariable = true }, "Http-Get|Url: http://h/|Method: POST|ResponseBodyVariable: HttpResponseBody" },
            { new TransferFilesAction { SourceDirectory = "/s", TargetDirectory = "/t", IncludeFileMasks = new[] { "\\*.html", "!/a/*.tmp" } }, "Transfer-Files|FromDirectory: /s|ToDirectory: /t|Include: @(**.html)|Exclude: @(a/**.tmp)" },
            { new CommandLineAction { ExePath = "x", Arguments = "${Dir}/${FUNC(a,${B})} %%" }, "Arguments: \"$Dir/$FUNC(a, $B) %%\"" },
            { new BackupDatabaseAction { ProviderName = "P", DbName = "Sales", BackupPath = "rel.bak" }, "Backup-Database|To: $CurrentDirectory/rel.bak" },
            { new BackupDatabaseAction { ProviderName = "P", DbName = "Sales", BackupPath = "x.bak", OverriddenSourceDirectory = "${F(a)}/db" }, "To: $F(a)/db/x.bak" },
            { new TransferFilesAction { TargetDirectory = "/t" }, "Transfer-Files|FromDirectory: $SourceDirectory|ToDirectory: /t" },
        };

        /// <summary>
        /// A flag left false gives the negated condition. A group holding one predicate yields that
        /// condition alone. A group of two wraps each in parentheses and joins them with &amp;&amp;
        /// or ||. NotGroupPredicate negates the || of its members. A trailing \n requires the
        /// condition to end its line, so a longer condition that starts the same way cannot match.
        /// </summary>
        public static TheoryData<PredicateBase, string> Predicates => new TheoryData<PredicateBase, string>
        {
            { new ContingentPromotionPredicate { TrueOnContingent = true }, "if $IsContingentPromotion" },
            { new ContingentPromotionPredicate(), "if !($IsContingentPromotion)" },
            { new DeployablePredicate { DeployableInclusionType = "I" }, "if $DeployableStatus == I" },
            { new ReExecutionPredicate { IsNotReexecution = true }, "if !($IsReexecution)" },
            { new ReleaseNumberPredicate { ComparisonMode = ReleaseNumberPredicateMode.GreaterThanOrEqual, ReleaseNumber = "1.2" }, "if $CompareReleaseSequence(>=, 1.2)" },
            { new RollbackPredicate { TrueOnRollback = true }, "if $IsRollback" },
            { new VariablePredicate { VariableName = "V", VariableValue = "x", MatchMode = VariablePredicateMatchMode.NotEquals }, "if ${V} != x" },
            { new VariablePredicate { VariableName = "V", MatchMode = VariablePredicateMatchMode.Empty }, "if ${V} == \"\"" },
            { new VariablePredicate { VariableName = "V", VariableValue = "^a", MatchMode = VariablePredicateMatchMode.Regex }, "if $MatchesRegex(${V}, ^a)" },
            { new WorkflowPredicate { WorkflowName = "Std" }, "if $ToLower($WorkflowName) == $ToLower(Std)" },
            { new AndGroupPredicate { Predicates = new PredicateBase[] { new RollbackPredicate() } }, "if !($IsRollback)\n" },
            { new AndGroupPredicate { Predicates = new PredicateBase[] { new RollbackPredicate(), new ReExecutionPredicate() } }, "if (!($IsRollback)) && ($IsReexecution)\n" },
            { new OrGroupPredicate { Predicates = new PredicateBase[] { new RollbackPredicate(), new ReExecutionPredicate() } }, "if (!($IsRollback)) || ($IsReexecution)\n" },
            { new NotGroupPredicate { Predicates = new PredicateBase[] { new ReExecutionPredicate() } }, "if !($IsReexecution)" },
            { new NotGroupPredicate { Predicates = new PredicateBase[] { new RollbackPredicate(), new ReExecutionPredicate() } }, "if !((!($IsRollback)) || ($IsReexecution))\n" },
        };

        [Theory]
        [MemberData(nameof(Converters))]
        public void Converters_MapSettings(object action, string expected)
        {
            // The absence of Execute-LegacyAction shows that each of these actions has its own
            // converter.
            var script = new Plans().Group("G").Action(action).Import().Script;

            Assert.DoesNotContain("Execute-LegacyAction", script);
            Assert.All(expected.Split('|'), e => Assert.Contains(e, script));
        }

        [Fact]
        public void ActionWithoutConverter_FallsBackToLegacyAction()
        {
            // The action is given as persisted-object XML for TestAction. The import is expected
            // to fall back to Execute-LegacyAction, escaping the quotes around Text's value with
            // backticks. Timeout and the empty OverriddenSourceDirectory are left out. The profile
            // comes from Configuration_Profile_Name, and a log message names the type.
            var plan = new Plans().Group("G")
                .Action("<Privobex.BuildMaster.Shims.Tests.TestAction Assembly=\"Shims.Tests\"><Properties Text=\"hi\" Timeout=\"30\" OverriddenSourceDirectory=\"\" /></Privobex.BuildMaster.Shims.Tests.TestAction>", "Configuration_Profile_Name", "Prof")
                .Import();

            Assert.Contains("Execute-LegacyAction", plan.Script);
            Assert.Contains("Text=`\"hi`\"", plan.Script);
            Assert.DoesNotContain("Timeout", plan.Script);
            Assert.DoesNotContain("OverriddenSourceDirectory", plan.Script);
            Assert.Contains("Profile: Prof", plan.Script);
            Assert.Contains(plan.Log, m => m.Message == "TestAction does not have an importer defined.");
        }

        [Theory]
        [InlineData("Retry_Count", 3, "with retry = 3")]
        [InlineData("ResumeNextOnFailure_Indicator", "Y", "catch\n    {\n        error;")]
        [InlineData("LogFailureAsWarning_Indicator", "Y", "catch\n    {\n        warn;")]
        [InlineData("Active_Indicator", "N", "if false")]
        [InlineData("Server_Id", 2, "for server Local\n{\n    for server Other")]
        public void ActionColumns_WrapTheStatement(string column, object value, string expected)
        {
            // The group runs on server 1, named Local, and each action row adds one column plus
            // Server_Name Other. A different Server_Id nests "for server Other" inside the group's
            // "for server Local" block. The other columns add retry, catch or if wrappers.
            var script = new Plans().Group("G", "Server_Id", 1, "Server_Name", "Local")
                .Action(new SleepAction { SecondsToSleep = "1" }, column, value, "Server_Name", "Other")
                .Import().Script;

            // Carriage returns are removed so the \n-only expectations match either line ending.
            Assert.Contains(expected, script.Replace("\r", ""));
        }

        [Fact]
        public void ActionOnItsGroupsServer_HasNoOwnContext()
        {
            var script = new Plans().Group("G", "Server_Id", 1, "Server_Name", "Local")
                .Action(new SleepAction { SecondsToSleep = "1" }, "Server_Id", 1, "Server_Name", "Local")
                .Import().Script;

            // The split count minus one is the number of "for server" occurrences. Exactly one
            // means an action on its group's server adds no block of its own.
            Assert.Single(script.Split("for server").Skip(1));
        }

        [Theory]
        [MemberData(nameof(Predicates))]
        public void GroupPredicates_Convert(PredicateBase predicate, string expected)
        {
            // The predicate reaches the group row as persisted-object XML.
            var script = new Plans().Group("G", "Predicate_Configuration", PersistedObject.Serialize(predicate))
                .Action(new SleepAction { SecondsToSleep = "1" })
                .Import().Script;

            Assert.Contains(expected, script.Replace("\r", ""));
        }

        [Theory]
        [InlineData("Active_Indicator", "N", "if false")]
        [InlineData("Deployable_Name", "Web", "for deployable Lib::Web")]
        public void GroupColumns_WrapTheGroup(string column, string value, string expected)
        {
            // Deployable_Name is qualified by Referenced_Application_Name, giving Lib::Web. The
            // group's name comment "# G" is expected to open the script.
            var script = new Plans().Group("G", column, value, "Referenced_Application_Name", "Lib")
                .Action(new SleepAction { SecondsToSleep = "1" })
                .Import().Script;

            Assert.StartsWith("# G", script);
            Assert.Contains(expected, script);
        }

        [Fact]
        public void ParallelGroups_RunAsyncThenAwait()
        {
            var script = new Plans()
                .Group("A", "Parallel_Indicator", "Y").Action(new SleepAction { SecondsToSleep = "1" })
                .Group("B", "Parallel_Indicator", "Y").Action(new SleepAction { SecondsToSleep = "2" })
                .Group("C").Action(new SleepAction { SecondsToSleep = "3" })
                .Import().Script;

            // Each of the two parallel groups gets "with async". A single "await;" sits after B's
            // steps and before group C, so A and B are awaited together before the non-parallel
            // group starts.
            Assert.Equal(2, script.Split("with async").Length - 1);
            Assert.Single(script.Split("await;").Skip(1));
            Assert.True(script.IndexOf("Seconds: 2") < script.IndexOf("await;") && script.IndexOf("await;") < script.IndexOf("# C"));
        }
    }
}
