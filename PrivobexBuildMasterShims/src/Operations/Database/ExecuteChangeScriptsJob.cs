/*
 * A remote job that brings a database up to date by running every change script whose ID is
 * missing from the database's change history. The provider, the initialize flag and the scripts
 * travel to the agent through Serialize and Deserialize, which must read and write the same fields
 * in the same order. The ScriptResult array comes back through SerializeResponse and
 * DeserializeResponse, which must also match each other. ExecuteAsync runs the pending scripts in
 * release-then-name order and stops at the first failure.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Providers.Database;
using Privobex.Diagnostics;
using Privobex.IO;
using Util = Privobex.BuildMaster.Util;

namespace Privobex.BuildMaster.Shims.Operations.Database
{
    internal sealed class ExecuteChangeScriptsJob : RemoteJob
    {
        public DatabaseProviderBase Provider { get; set; }
        public bool InitializeDatabase { get; set; }
        /// <summary>
        /// ExecuteAsync reads .Length without a null check, so it expects an array here.
        /// Deserialize always creates one, which may be empty.
        /// </summary>
        public ChangeScript2[] ChangeScripts { get; set; }

        public override Task<object> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The cast throws InvalidCastException if the provider does not implement
            // IChangeScriptProvider.
            var provider = (IChangeScriptProvider)this.Provider;

            // If the database is not initialized and InitializeDatabase is false, the job returns
            // a null result. SerializeResponse sends that as a count of 0.
            if (!provider.IsDatabaseInitialized())
            {
                if (this.InitializeDatabase)
                {
                    this.LogInformation("Initializing database...");
                    provider.InitializeDatabase();
                    this.LogInformation("Database initialized.");
                }
                else
                {
                    this.LogError("The database connection has not been initialized.");
                    return Task.FromResult<object>(null);
                }
            }

            this.LogDebug("DB version: " + provider.GetSchemaVersion());
            // These are the script IDs the target database reports as already run. Any script
            // whose Script_Id is in this set is skipped.
            var scriptsAlreadyRun = provider.GetChangeHistory().Select(c => c.ScriptId).ToSortedSet();

            this.LogDebug("Total scripts in BuildMaster: " + this.ChangeScripts.Length);
            this.LogDebug("Scripts reported run by target DB: " + scriptsAlreadyRun.Count);
            this.LogDebug("Determining scripts that need to be run...");
            // The sort is by numeric release first, then by name. For example, (3, "b"), (2, "z"),
            // (3, "a") run in the order z, a, b.
            var toRun = this.ChangeScripts
                .Where(c => !scriptsAlreadyRun.Contains(c.Script_Id))
                .OrderBy(c => c.Numeric_Release_Number)
                .ThenBy(c => c.Script_Name)
                .ToList();

            this.LogInformation($"Running {toRun.Count} change scripts...");

            var results = new List<ScriptResult>(toRun.Count);
            foreach (var script in toRun)
            {
                this.LogDebug($"Executing {script.Script_Name}...");
                var result = provider.ExecuteChangeScript(script.Numeric_Release_Number, script.Script_Id, script.Script_Name, script.Script_Text);

                // Any result other than Success counts as a failure. The script's log is then
                // written at Error level instead of Debug.
                bool success = result.Result == ExecutionResult.Results.Success;
                this.Log(success ? MessageLevel.Debug : MessageLevel.Error, result.Log);

                results.Add(
                    new ScriptResult
                    {
                        ScriptId = script.Script_Id,
                        Succeeded = success,
                        Log = result.Log
                    }
                );

                // The failed script's result is added before the loop breaks. The array therefore
                // holds the successful scripts followed by the failing one last. Later scripts are
                // not attempted and do not appear in it.
                if (!success)
                    break;

                // Cancellation is checked only between scripts. When it throws, the results
                // gathered so far are not returned.
                cancellationToken.ThrowIfCancellationRequested();
            }

            this.LogDebug("Database change script execution complete.");
            return Task.FromResult<object>(results.ToArray());
        }
        /// <summary>
        /// Wire format: the provider as a persisted-object XML string, then the bool flag, then an
        /// Int32 count. Each script follows as an Int32 ID, a name string, a text string and an
        /// Int64 release number. A null name or text is written as an empty string, so it arrives
        /// as "" rather than null. A null array is sent as count 0.
        /// </summary>
        public override void Serialize(Stream stream)
        {
            // The writer is never disposed, so the caller's stream stays open after this method
            // returns.
            var writer = new BinaryWriter(stream, new System.Text.UTF8Encoding(false));
            writer.Write(Util.Persistence.SerializeToPersistedObjectXml(this.Provider));
            writer.Write(this.InitializeDatabase);
            writer.Write(this.ChangeScripts?.Length ?? 0);
            if (this.ChangeScripts != null && this.ChangeScripts.Length != 0)
            {
                foreach (var script in this.ChangeScripts)
                {
                    writer.Write(script.Script_Id);
                    writer.Write(script.Script_Name ?? string.Empty);
                    writer.Write(script.Script_Text ?? string.Empty);
                    writer.Write(script.Numeric_Release_Number);
                }
            }
        }
        /// <summary>
        /// Reads fields in exactly the order Serialize writes them. The count read here sets the
        /// array size, so a count of 0 yields an empty array.
        /// </summary>
        public override void Deserialize(Stream stream)
        {
            var reader = new BinaryReader(stream, new System.Text.UTF8Encoding(false));
            this.Provider = (DatabaseProviderBase)Util.Persistence.DeserializeFromPersistedObjectXml(reader.ReadString());
            this.InitializeDatabase = reader.ReadBoolean();
            int scriptCount = reader.ReadInt32();
            this.ChangeScripts = new ChangeScript2[scriptCount];
            for (int i = 0; i < this.ChangeScripts.Length; i++)
            {
                int scriptId = reader.ReadInt32();
                string scriptName = reader.ReadString();
                string scriptText = reader.ReadString();
                long releaseNumber = reader.ReadInt64();

                this.ChangeScripts[i] = new ChangeScript2
                {
                    Script_Id = scriptId,
                    Script_Name = scriptName,
                    Script_Text = scriptText,
                    Numeric_Release_Number = releaseNumber
                };
            }
        }

        /// <summary>
        /// Response format: an Int32 count, then for each result an Int32 ID, a bool and a log
        /// string. A null or empty array is written as a single 0, and DeserializeResponse turns
        /// that into an empty array.
        /// </summary>
        public override void SerializeResponse(Stream stream, object result)
        {
            var writer = new BinaryWriter(stream, new System.Text.UTF8Encoding(false));
            var response = (ScriptResult[])result;
            if (response != null && response.Length > 0)
            {
                writer.Write(response.Length);
                foreach (var scriptResult in response)
                {
                    writer.Write(scriptResult.ScriptId);
                    writer.Write(scriptResult.Succeeded);
                    writer.Write(scriptResult.Log ?? string.Empty);
                }
            }
            else
            {
                writer.Write(0);
            }
        }
        /// <summary>
        /// Mirrors SerializeResponse. A null log was written as an empty string, so it comes back
        /// as "".
        /// </summary>
        public override object DeserializeResponse(Stream stream)
        {
            var reader = new BinaryReader(stream, new System.Text.UTF8Encoding(false));
            var response = new ScriptResult[reader.ReadInt32()];
            for (int i = 0; i < response.Length; i++)
            {
                int scriptId = reader.ReadInt32();
                bool success = reader.ReadBoolean();
                string log = reader.ReadString();

                response[i] = new ScriptResult { ScriptId = scriptId, Succeeded = success, Log = log };
            }

            return response;
        }

        /// <summary>
        /// One entry for each script that was attempted, in the order the scripts ran.
        /// </summary>
        public sealed class ScriptResult
        {
            public int ScriptId { get; set; }
            public bool Succeeded { get; set; }
            public string Log { get; set; }
        }

        public sealed class ChangeScript2
        {
            public int Script_Id { get; set; }
            public string Script_Name { get; set; }
            public string Script_Text { get; set; }
            public long Numeric_Release_Number { get; set; }
        }
    }
}
