/*
 * Runs a program through the current server's agent, logging each standard-output line as
 * information and each standard-error line at ErrorLevel, then judges the exit code against
 * SuccessExitCode. A failing code is logged as an error rather than thrown. The working directory
 * is resolved and created before the process starts.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.General
{
    [OperationProperties("Execute Process", "Runs a program on the server and logs its output.")]
    [ScriptAlias("Execute-Process")]
    [Tag("general")]
    public sealed class ExecuteProcessOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("FileName")]
        public string FileName { get; set; }

        [ScriptAlias("Arguments")]
        public string Arguments { get; set; }

        [ScriptAlias("WorkingDirectory")]
        public string WorkingDirectory { get; set; }

        [ScriptAlias("ErrorOutputLogLevel")]
        public MessageLevel ErrorLevel { get; set; } = MessageLevel.Error;

        [ScriptAlias("SuccessExitCode")]
        public string SuccessExitCode { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Execute ", new Hilite(config[nameof(FileName)])),
                new RichDescription("with arguments ", new Hilite(config[nameof(Arguments)]))
            );
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var startInfo = new AgentProcessStartInfo
            {
                FileName = this.FileName,
                Arguments = this.Arguments,
                WorkingDirectory = context.ResolvePath(this.WorkingDirectory)
            };

            // Creates the resolved working directory first so the process does not start in a
            // missing folder.
            context.Agent.GetService<IFileOperationsExecuter>().CreateDirectory(startInfo.WorkingDirectory);
            this.LogDebug($"Executing {startInfo.FileName} {startInfo.Arguments}");

            int exitCode = await new ShimFactory().ExecuteCommandLineAsync(context, startInfo, line => this.LogInformation(line), line => this.Log(this.ErrorLevel, line));
            if (this.IsSuccess(exitCode))
                this.LogDebug("Process exited with code " + exitCode);
            else
                this.LogError("Process exited with code " + exitCode);
        }

        /// <summary>
        /// SuccessExitCode may be "ignore", "&lt;0", "&gt;0" or "&gt;=0" (ignoring case and
        /// surrounding spaces), or an integer that must match exactly. Null or unparseable text
        /// requires 0. For example, "3" accepts only exit code 3, and "abc" accepts only 0.
        /// </summary>
        private bool IsSuccess(int exitCode)
        {
            switch ((this.SuccessExitCode ?? "0").Trim().ToLowerInvariant())
            {
                case "ignore":
                    return true;
                case "<0":
                    return exitCode < 0;
                case ">0":
                    return exitCode > 0;
                case ">=0":
                    return exitCode >= 0;
                default:
                    // The untrimmed text is parsed here, and int.TryParse accepts surrounding
                    // spaces, so " 3 " still means exit code 3.
                    return int.TryParse(this.SuccessExitCode, out int expected) ? exitCode == expected : exitCode == 0;
            }
        }
    }
}
