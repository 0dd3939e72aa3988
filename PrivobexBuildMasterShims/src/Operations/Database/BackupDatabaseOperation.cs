/*
 * Backs up a database in two halves. The operation looks up the configured provider, checks that
 * it can do backups, and packs the provider, database name and resolved path into a job. That job
 * is serialized and run through the agent's remote job executer, and on the agent it calls the
 * provider's backup method. Messages the job logs are forwarded to the operation's log. Serialize
 * and Deserialize must write and read the same fields in the same order, and no response comes
 * back.
 */
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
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
    /// BuildMaster Operation for backing up a database using BuildMaster's backup provider.
    /// </summary>
    [OperationProperties("Backup Database", "Uses a Database Connection to back up a database to a file on disk.")]
    [Tag("databases")]
    [ScriptAlias("Backup-Database")]
    public sealed class BackupDatabaseOperation : DatabaseOperationBase
    {
        [ScriptAlias("Name")]
        public string DatabaseName { get; set; }

        [ScriptAlias("To")]
        public string BackupPath { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Backup ", new Hilite(config[nameof(DatabaseName)]), " Database"
                ),
                new RichDescription(
                    "to ", new DirectoryHilite(config[nameof(BackupPath)]),
                    " using ", new Hilite(config[nameof(ProviderName)])
                )
            );
        }
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            var provider = this.GetProvider(context);
            // A provider without backup support ends the operation with a logged error and an
            // already completed task rather than an exception, so no job is sent to the agent.
            if (!(provider is IBackupProvider))
            {
                this.LogError(provider.GetType().GetCustomAttribute<ProviderPropertiesAttribute>().Name + " does not support performing backups.");
                return Task.FromResult<object>(null);
            }

            var job = new BackupDatabaseJob
            {
                Provider = provider,
                DatabaseName = this.DatabaseName,
                BackupPath = context.ResolvePath(this.BackupPath)
            };
            // Without this subscription the job's debug and information messages would not reach
            // the operation's log.
            job.MessageLogged += (s, e) => this.Log(e.Level, e.Message);

            return context.Agent.GetService<IRemoteJobExecuter>().ExecuteJobAsync(job, context.CancellationToken);
        }
    }

    internal sealed class BackupDatabaseJob : RemoteJob
    {
        public DatabaseProviderBase Provider { get; set; }
        public string DatabaseName { get; set; }
        public string BackupPath { get; set; }

        public override Task<object> ExecuteAsync(CancellationToken cancellationToken)
        {
            // The cast relies on the operation having already checked for IBackupProvider before
            // building the job.
            var backupProvider = (IBackupProvider)this.Provider;

            this.LogDebug($"Backing up {this.DatabaseName} database to {this.BackupPath}...");
            backupProvider.BackupDatabase(this.DatabaseName, this.BackupPath);
            this.LogInformation("Backup complete.");

            return Task.FromResult<object>(null);
        }

        public override void Serialize(Stream stream)
        {
            var writer = new BinaryWriter(stream, new UTF8Encoding(false));
            // The provider travels as a single persisted-object XML string, and Deserialize reads
            // the three strings back in exactly this order.
            writer.Write(Util.Persistence.SerializeToPersistedObjectXml(this.Provider));
            writer.Write(this.DatabaseName);
            writer.Write(this.BackupPath);
        }
        public override void Deserialize(Stream stream)
        {
            var reader = new BinaryReader(stream, Encoding.UTF8);
            this.Provider = (DatabaseProviderBase)Util.Persistence.DeserializeFromPersistedObjectXml(reader.ReadString());
            this.DatabaseName = reader.ReadString();
            this.BackupPath = reader.ReadString();
        }
        /// <summary>
        /// ExecuteAsync always returns null, so nothing is written here and DeserializeResponse
        /// returns null to match.
        /// </summary>
        public override void SerializeResponse(Stream stream, object result)
        {
        }
        public override object DeserializeResponse(Stream stream)
        {
            return null;
        }
    }
}
