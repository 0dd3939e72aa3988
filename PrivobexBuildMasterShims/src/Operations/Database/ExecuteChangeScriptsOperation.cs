/*
 * Runs database change scripts through a provider that supports them and records each outcome.
 * ExecuteAsync resolves the provider, looks up the current release and gathers the application's
 * change scripts up to that release, optionally narrowed to the current deployable. It sends them
 * to the agent as an ExecuteChangeScriptsJob, together with the InitializeDatabase flag. Each
 * entry in the result array that comes back is written as one row through the execution-logging
 * stored procedure, tagged with the execution id and provider id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.Database;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.Database
{
    /// <summary>
    /// Implements an operation that runs database change scripts using the database providers
    /// configured for the application.
    /// </summary>
    [OperationProperties("Execute Database Change Scripts", "Executes change scripts associated with the current release and any change scripts from prior releases that have not been run against the database to date.")]
    [Tag("databases")]
    [Tag("change-scripts")]
    [ScriptAlias("Execute-ChangeScripts")]
    public sealed class ExecuteChangeScriptsOperation : DatabaseOperationBase
    {
        [ScriptAlias("InitializeDatabase")]
        public bool InitializeDatabase { get; set; }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var provider = this.GetProvider(context);
            // An unsupported provider is logged as an error and the method returns without
            // querying releases or scripts.
            if (!(provider is IChangeScriptProvider))
            {
                this.LogError(provider.GetType().GetCustomAttribute<ProviderPropertiesAttribute>().Name + " does not support executing change scripts.");
                return;
            }

            // The null-conditional chain turns a missing result set or an empty release list into
            // null, which the next check reports as an error.
            var release = (StoredProcs.Releases_GetRelease(context.ApplicationId, context.ReleaseNumber).Execute()?.Releases_Extended)?.FirstOrDefault();
            if (release == null)
            {
                this.LogError("Unable to look up current release.");
                return;
            }

            // A script is kept when its release number is at most the current release's sequence,
            // so with sequence 5, scripts numbered 3 and 5 are kept and 6 is not. A DeployableId
            // of zero or less applies no deployable filter.
            var changeScripts = 
                from c in StoredProcs.DatabaseChangeScripts_GetChangeScripts(context.ApplicationId, null, null, null).Enumerate()
                where c.Numeric_Release_Number <= release.Release_Sequence
                where ((context.DeployableId <= 0) || (c.Deployable_Id == context.DeployableId))
                select new ExecuteChangeScriptsJob.ChangeScript2
                {
                    Script_Id = c.Script_Id,
                    Script_Name = c.Script_Name,
                    Numeric_Release_Number = c.Numeric_Release_Number,
                    Script_Text = c.Script_Text
                };

            // The query is materialized once so that the emptiness check and the job share the
            // same array.
            var changeScriptArray = changeScripts.ToArray();
            if (changeScriptArray.Length == 0)
            {
                this.LogInformation("No change scripts to execute.");
                return;
            }

            var job = new ExecuteChangeScriptsJob
            {
                Provider = provider,
                InitializeDatabase = this.InitializeDatabase,
                ChangeScripts = changeScriptArray
            };
            job.MessageLogged += (s, e) => this.Log(e.Level, e.Message);

            // The job's untyped result is cast to a ScriptResult array, and a null result skips
            // recording entirely.
            var results = (ExecuteChangeScriptsJob.ScriptResult[])await context.Agent.GetService<IRemoteJobExecuter>().ExecuteJobAsync(job, context.CancellationToken);
            if (results != null)
            {
                this.LogDebug("Recording results...");
                // The provider id is looked up again after the job has finished, because the
                // logging procedure takes an id rather than the provider object.
                int providerId = this.GetProviderId(context);

                foreach (var result in results)
                {
                    // Each result becomes one log row, with success stored as Y or N and the
                    // script's own log text as the details.
                    StoredProcs.DatabaseChangeScripts_LogExecution(
                        Script_Id: result.ScriptId,
                        Success_Indicator: result.Succeeded ? "Y" : "N",
                        ExecutionDetails: result.Log,
                        ExecutionId: context.ExecutionId,
                        DatabaseProvider_Id: providerId
                    ).Execute();
                }

                this.LogDebug("Results recorded.");
            }
        }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Execute Change Scripts against ", new Hilite(config[nameof(ProviderName)])
                )
            );
        }
    }
}
