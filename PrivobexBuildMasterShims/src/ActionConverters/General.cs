/*
 * Maps three general legacy steps (a command line, a manual task and a pause) onto new operations,
 * converting each text setting through the context. Command-line conversion also translates the
 * old standard-error and exit-code options into a message level and a comparison string. The pause
 * step is built as a keyed property bag rather than a typed operation.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Shims.Operations.General;
using Privobex.Diagnostics;
using Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Shims.ActionConverters
{
    internal static class General
    {
        public sealed class CommandLine : IActionOperationConverter<CommandLineAction, ExecuteProcessOperation>
        {
            public ConvertedOperation<ExecuteProcessOperation> ConvertActionToOperation(CommandLineAction action, IActionConverterContext context)
            {
                return new ExecuteProcessOperation
                {
                    FileName = context.ConvertLegacyExpression(action.ExePath),
                    Arguments = context.ConvertLegacyExpression(action.Arguments).NullIf(string.Empty),
                    ErrorLevel = action.DoNotFailOnStandardError ? MessageLevel.Information : MessageLevel.Error,
                    WorkingDirectory = context.ConvertLegacyExpression(action.OverriddenSourceDirectory).NullIf(string.Empty),
                    SuccessExitCode = Util.Switch<CommandLineSuccessExitCode, string>(action.SuccessExitCode)
                        .Case(CommandLineSuccessExitCode.EqualZero, "0")
                        .Case(CommandLineSuccessExitCode.LessThanZero, "<0")
                        .Case(CommandLineSuccessExitCode.GreaterThanZero, ">0")
                        .Case(CommandLineSuccessExitCode.GreaterThanZeroOrEqual, ">=0")
                        .Case(CommandLineSuccessExitCode.Ignore, "ignore")
                        .End()
                };
            }
        }

        public sealed class Manual : IActionOperationConverter<ManualAction, ManualOperation>
        {
            public ConvertedOperation<ManualOperation> ConvertActionToOperation(ManualAction action, IActionConverterContext context)
            {
                return new ManualOperation
                {
                    TaskName = context.ConvertLegacyExpression(action.TaskName),
                    TaskDescription = context.ConvertLegacyExpression(action.TaskDescription.NullIf(string.Empty)),
                    AssignedToPrincipal = context.ConvertLegacyExpression(action.AssignedToPrincipal),
                    SendEmailNotifications = action.SendEmailNotifications
                };
            }
        }

        public sealed class Sleep : IActionOperationConverter<SleepAction, SleepOperation>
        {
            public ConvertedOperation<SleepOperation> ConvertActionToOperation(SleepAction action, IActionConverterContext context)
            {
                // The seconds value goes in under the string key "Seconds" through the result's
                // indexer, so the compiler does not check that name against SleepOperation.
                return new ConvertedOperation<SleepOperation>
                {
                    ["Seconds"] = context.ConvertLegacyExpression(action.SecondsToSleep)
                };
            }
        }
    }
}
