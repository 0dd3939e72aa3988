/*
 * Defines a plan operation that waits a configured number of seconds, logging before and after,
 * and stops early when the execution's cancellation token fires.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.General
{
    [OperationProperties("Sleep", "Pauses the execution for a number of seconds.")]
    [ScriptAlias("Sleep")]
    [Tag("general")]
    public sealed class SleepOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("Seconds")]
        public int Seconds { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            // Shows the raw configured Seconds value read from the configuration by name, not the
            // parsed property.
            return new ExtendedRichDescription(new RichDescription("Sleep for ", new Hilite(config[nameof(Seconds)]), " seconds"));
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.LogInformation($"Sleeping for {this.Seconds} seconds...");
            // Seconds is turned into milliseconds, so 5 waits 5000 ms; on cancellation Task.Delay
            // throws, and the second message is not logged.
            await Task.Delay(this.Seconds * 1000, context.CancellationToken);
            this.LogInformation("Done sleeping.");
        }
    }
}
