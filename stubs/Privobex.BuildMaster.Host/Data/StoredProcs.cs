// Stand-in for the server's stored procedures (Privobex.BuildMaster.Data): one in-memory store of tables, filled from an XML data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Privobex.BuildMaster.Data.StoredProcedures;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static class StoredProcs
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<Type, IList> tables = new Dictionary<Type, IList>();

        public static void Load(string path)
        {
            Load(XDocument.Load(path));
        }
        /// <summary>
        /// Replaces all tables with the document's rows: each element under the root is a row of the Tables class that it
        /// names, each attribute a column. Bools are Y/N (or true/false), byte[] columns are plain text stored as UTF-8,
        /// dates are invariant and UTC, an empty value gives null for nullable columns.
        /// </summary>
        public static void Load(XDocument document)
        {
            lock (sync)
            {
                tables.Clear();
                foreach (var element in document.Root.Elements())
                {
                    var type = typeof(DeploymentPlans).Assembly.GetType(typeof(DeploymentPlans).Namespace + "." + element.Name.LocalName)
                        ?? throw new InvalidDataException("Unknown table: " + element.Name.LocalName);
                    var row = Activator.CreateInstance(type);
                    foreach (var attribute in element.Attributes())
                    {
                        var property = type.GetProperty(attribute.Name.LocalName) ?? throw new InvalidDataException($"Unknown column: {type.Name}.{attribute.Name.LocalName}");
                        property.SetValue(row, ConvertValue(attribute.Value, property.PropertyType));
                    }

                    GetTable(type).Add(row);
                }
            }
        }
        public static void Reset()
        {
            lock (sync)
            {
                tables.Clear();
            }
        }
        public static List<TRow> Table<TRow>()
        {
            lock (sync)
            {
                return Rows<TRow>().ToList();
            }
        }

        public static StoredProcedure<DeploymentPlanResultSet> Plans_GetDeploymentPlan(int DeploymentPlan_Id, int? DeploymentPlanActionGroup_Sequence)
        {
            return Proc(() =>
            {
                var groups = Rows<DeploymentPlanActionGroups_Extended>()
                    .Where(g => g.DeploymentPlan_Id == DeploymentPlan_Id && (DeploymentPlanActionGroup_Sequence == null || g.DeploymentPlanActionGroup_Sequence == DeploymentPlanActionGroup_Sequence))
                    .ToList();
                return new DeploymentPlanResultSet
                {
                    DeploymentPlans = Rows<DeploymentPlans>().Where(p => p.DeploymentPlan_Id == DeploymentPlan_Id).ToList(),
                    DeploymentPlanActionGroups_Extended = groups,
                    ActionGroupActions_Extended = Rows<ActionGroupActions_Extended>().Where(a => groups.Any(g => g.ActionGroup_Id == a.ActionGroup_Id)).ToList()
                };
            });
        }
        public static StoredProcedure<int> Plans_UpdateOtterScript(int DeploymentPlan_Id, byte[] OtterScript_Bytes)
        {
            return Proc(() =>
            {
                var plan = Rows<DeploymentPlans>().FirstOrDefault(p => p.DeploymentPlan_Id == DeploymentPlan_Id);
                if (plan == null)
                    Rows<DeploymentPlans>().Add(plan = new DeploymentPlans { DeploymentPlan_Id = DeploymentPlan_Id });
                plan.OtterScript_Bytes = OtterScript_Bytes;
                return 1;
            });
        }

        public static RowsProcedure<Applications_Extended> Applications_GetApplication(int? Application_Id)
        {
            return Query(() => Rows<Applications_Extended>().Where(a => a.Application_Id == Application_Id));
        }
        public static StoredProcedure<ReleaseResultSet> Releases_GetRelease(int? Application_Id, string Release_Number)
        {
            return Proc(() => new ReleaseResultSet
            {
                Releases_Extended = Rows<Releases_Extended>().Where(r => r.Application_Id == Application_Id && r.Release_Number == Release_Number).ToList(),
                ReleaseDeployables_Extended = Rows<ReleaseDeployables_Extended>().Where(r => r.Application_Id == Application_Id && r.Release_Number == Release_Number).ToList(),
                ReleaseConfigurationFiles = Rows<ReleaseConfigurationFiles>().Where(r => r.Application_Id == Application_Id && r.Release_Number == Release_Number).ToList()
            });
        }
        public static RowsProcedure<BuildExecutions_Extended> Builds_GetExecution(int Execution_Id)
        {
            return Query(() => Rows<BuildExecutions_Extended>().Where(e => e.Execution_Id == Execution_Id));
        }

        public static StoredProcedure<int?> Executions_CreateLogScope(int Execution_Id, byte[] Scope_Name_Bytes, int? Parent_Scope_Sequence, DateTime Start_Date)
        {
            return Proc<int?>(() =>
            {
                var scopes = Rows<ExecutionLogScopes>();
                int sequence = scopes.Where(s => s.Execution_Id == Execution_Id).Select(s => s.Scope_Sequence).DefaultIfEmpty().Max() + 1;
                scopes.Add(new ExecutionLogScopes
                {
                    Execution_Id = Execution_Id,
                    Scope_Sequence = sequence,
                    Parent_Scope_Sequence = Parent_Scope_Sequence,
                    Scope_Name = Encoding.UTF8.GetString(Scope_Name_Bytes ?? new byte[0]),
                    Start_Date = Start_Date
                });
                return sequence;
            });
        }
        public static StoredProcedure<int?> Executions_AddLogEntry(int Execution_Id, int Scope_Sequence, int LogEntry_Level, byte[] LogEntry_Text_Bytes, DateTime LogEntry_Date)
        {
            return Proc<int?>(() =>
            {
                var entries = Rows<ExecutionLogEntries>();
                int sequence = entries.Where(e => e.Execution_Id == Execution_Id).Select(e => e.Entry_Sequence).DefaultIfEmpty().Max() + 1;
                entries.Add(new ExecutionLogEntries
                {
                    Execution_Id = Execution_Id,
                    Scope_Sequence = Scope_Sequence,
                    Entry_Sequence = sequence,
                    LogEntry_Level = LogEntry_Level,
                    LogEntry_Text = Encoding.UTF8.GetString(LogEntry_Text_Bytes ?? new byte[0]),
                    LogEntry_Date = LogEntry_Date
                });
                return sequence;
            });
        }
        public static StoredProcedure<int> Executions_CompleteLogScope(int Execution_Id, int Scope_Sequence, DateTime End_Date)
        {
            return Update<ExecutionLogScopes>(s => s.Execution_Id == Execution_Id && s.Scope_Sequence == Scope_Sequence, s => s.End_Date = End_Date);
        }
        public static StoredProcedure<int> Executions_CompleteExecution(int Execution_Id, string ExecutionStatus_Code, DateTime? Completed_Date)
        {
            return Update<BuildExecutions_Extended>(
                e => e.Execution_Id == Execution_Id,
                e =>
                {
                    e.ExecutionStatus_Code = ExecutionStatus_Code;
                    e.Completed_Date = Completed_Date ?? DateTime.UtcNow;
                }
            );
        }
        /// <summary>
        /// Creates a manual task when ManualAction_Sequence is null, else updates the given values of that task (giving
        /// Completed_User_Name marks it complete).
        /// </summary>
        public static StoredProcedure<int?> Executions_CreateOrUpdateManualAction(int Execution_Id, int? ManualAction_Sequence, string Assigned_Principal_Name, string Task_Name, string Task_Description, string Completed_User_Name)
        {
            return Proc(() =>
            {
                var actions = Rows<ExecutionManualActions>();
                var action = actions.FirstOrDefault(a => a.Execution_Id == Execution_Id && a.ManualAction_Sequence == ManualAction_Sequence);
                if (action == null)
                {
                    if (ManualAction_Sequence != null)
                        return null;
                    action = new ExecutionManualActions
                    {
                        Execution_Id = Execution_Id,
                        ManualAction_Sequence = actions.Where(a => a.Execution_Id == Execution_Id).Select(a => a.ManualAction_Sequence).DefaultIfEmpty().Max() + 1
                    };
                    actions.Add(action);
                }

                action.Assigned_Principal_Name = Assigned_Principal_Name ?? action.Assigned_Principal_Name;
                action.Task_Name = Task_Name ?? action.Task_Name;
                action.Task_Description = Task_Description ?? action.Task_Description;
                action.Completed_User_Name = Completed_User_Name ?? action.Completed_User_Name;
                return (int?)action.ManualAction_Sequence;
            });
        }
        /// <summary>
        /// Gives the name of the user who completed the task, or null; Completed_User_Name is the server's output
        /// parameter, which Execute() returns here.
        /// </summary>
        public static StoredProcedure<string> Executions_IsManualActionComplete(int Execution_Id, int ManualAction_Sequence, string Completed_User_Name)
        {
            return Proc(() => Rows<ExecutionManualActions>().FirstOrDefault(a => a.Execution_Id == Execution_Id && a.ManualAction_Sequence == ManualAction_Sequence)?.Completed_User_Name);
        }

        public static StoredProcedure<int> Artifacts_CreateOrReplaceArtifact(int? Application_Id, string Release_Number, string Build_Number, int? Deployable_Id, string Artifact_Name, int Execution_Id)
        {
            return Proc(() =>
            {
                int removed = Rows<Artifacts>().RemoveAll(a => a.Application_Id == Application_Id && a.Release_Number == Release_Number && a.Build_Number == Build_Number && a.Deployable_Id == Deployable_Id && a.Artifact_Name == Artifact_Name);
                Rows<Artifacts>().Add(new Artifacts
                {
                    Application_Id = Application_Id ?? 0,
                    Release_Number = Release_Number,
                    Build_Number = Build_Number,
                    Deployable_Id = Deployable_Id,
                    Artifact_Name = Artifact_Name,
                    Execution_Id = Execution_Id,
                    Created_Date = DateTime.UtcNow
                });
                return removed + 1;
            });
        }

        /// <summary>
        /// Gives, for each variable name, the most specific value whose scope columns all match the arguments.
        /// </summary>
        public static RowsProcedure<VariableValues> Variables_GetVariableValues(int? IncludeEnvironments, int? IncludeServers, int? IncludeApplicationGroups, int? IncludeApplications, int? IncludeDeployables, string IncludeReleases, string IncludeBuilds, int? Force_Execution_Id)
        {
            return Query(() =>
                from v in Rows<VariableValues>()
                where Matches(v.Environment_Id, IncludeEnvironments) && Matches(v.Server_Id, IncludeServers) && Matches(v.ApplicationGroup_Id, IncludeApplicationGroups)
                    && Matches(v.Application_Id, IncludeApplications) && Matches(v.Deployable_Id, IncludeDeployables) && Matches(v.Release_Number, IncludeReleases)
                    && Matches(v.Build_Number, IncludeBuilds) && Matches(v.Execution_Id, Force_Execution_Id)
                group v by v.Variable_Name.ToUpperInvariant() into g
                select g.OrderByDescending(v =>
                    (v.Execution_Id != null ? 128 : 0) + (v.Build_Number != null ? 64 : 0) + (v.Release_Number != null ? 32 : 0) + (v.Deployable_Id != null ? 16 : 0)
                    + (v.Server_Id != null ? 8 : 0) + (v.Environment_Id != null ? 4 : 0) + (v.Application_Id != null ? 2 : 0) + (v.ApplicationGroup_Id != null ? 1 : 0)
                ).First()
            );
        }
        public static RowsProcedure<ExtensionConfigurations> ExtensionConfiguration_GetConfiguration(string Extension_Name, string Profile_Name)
        {
            return Query(() => Rows<ExtensionConfigurations>().Where(c => c.Extension_Name == Extension_Name && string.Equals(c.Profile_Name, Profile_Name, StringComparison.OrdinalIgnoreCase)));
        }
        public static StoredProcedure<Servers> Servers_GetServerByName(string Server_Name)
        {
            return Proc(() => Rows<Servers>().FirstOrDefault(s => string.Equals(s.Server_Name, Server_Name, StringComparison.OrdinalIgnoreCase)));
        }

        public static StoredProcedure<Providers> Providers_GetProvider(int Provider_Id)
        {
            return Proc(() => Rows<Providers>().FirstOrDefault(p => p.Provider_Id == Provider_Id));
        }
        public static RowsProcedure<Providers> Providers_GetProviders(string ProviderType_Code, int? Application_Id, int? Environment_Id)
        {
            return Query(() => Rows<Providers>().Where(p => (ProviderType_Code == null || p.ProviderType_Code == ProviderType_Code) && Matches(p.Application_Id, Application_Id) && Matches(p.Environment_Id, Environment_Id)));
        }
        public static RowsProcedure<Providers> DatabaseChangeScripts_GetDatabaseProviders(int? Application_Id, int? Environment_Id)
        {
            return Providers_GetProviders(Domains.ProviderTypes.Database, Application_Id, Environment_Id);
        }
        public static RowsProcedure<DatabaseChangeScripts> DatabaseChangeScripts_GetChangeScripts(int? Application_Id, int? Deployable_Id, string Release_Number, int? Script_Id)
        {
            return Query(() =>
                from s in Rows<DatabaseChangeScripts>()
                where (Application_Id == null || s.Application_Id == Application_Id) && (Deployable_Id == null || s.Deployable_Id == Deployable_Id)
                    && (Release_Number == null || s.Release_Number == Release_Number) && (Script_Id == null || s.Script_Id == Script_Id)
                orderby s.Numeric_Release_Number, s.Script_Id
                select s
            );
        }
        public static StoredProcedure<int> DatabaseChangeScripts_LogExecution(int Script_Id, string Success_Indicator, string ExecutionDetails, int ExecutionId, int DatabaseProvider_Id)
        {
            return Proc(() =>
            {
                Rows<DatabaseChangeScriptExecutions>().Add(new DatabaseChangeScriptExecutions
                {
                    Script_Id = Script_Id,
                    Success_Indicator = (bool)(YNIndicator)Success_Indicator,
                    ExecutionDetails_Text = ExecutionDetails,
                    Execution_Id = ExecutionId,
                    DatabaseProvider_Id = DatabaseProvider_Id,
                    Executed_Date = DateTime.UtcNow
                });
                return 1;
            });
        }

        public static RowsProcedure<Issues> Issues_GetIssues(int? Application_Id, string Release_Number, string IssueStatus_Name)
        {
            return Query(() => Rows<Issues>().Where(i => i.Application_Id == Application_Id && (Release_Number == null || i.Release_Number == Release_Number) && (IssueStatus_Name == null || string.Equals(i.IssueStatus_Name, IssueStatus_Name, StringComparison.OrdinalIgnoreCase))));
        }
        public static StoredProcedure<int> Issues_CloseIssue(int? Application_Id, int? Issue_Id, string Build_Number)
        {
            return Update<Issues>(
                i => i.Application_Id == Application_Id && i.Issue_Id == Issue_Id,
                i =>
                {
                    i.Closed_Indicator = true;
                    i.Closed_Build_Number = Build_Number;
                }
            );
        }

        public static StoredProcedure<ConfigurationFileResultSet> ConfigurationFiles_GetConfigurationFiles(int? Application_Id, int? Deployable_Id, int? ConfigurationFile_Id, string Instance_Name, int? Version_Number)
        {
            return Proc(() =>
            {
                var files = Rows<ConfigurationFiles_Extended>()
                    .Where(f => (Application_Id == null || f.Application_Id == Application_Id) && (Deployable_Id == null || f.Deployable_Id == Deployable_Id) && (ConfigurationFile_Id == null || f.ConfigurationFile_Id == ConfigurationFile_Id))
                    .ToList();
                return new ConfigurationFileResultSet
                {
                    ConfigurationFiles_Extended = files,
                    ConfigurationFileVersions = Rows<ConfigurationFileVersions>()
                        .Where(v => files.Any(f => f.ConfigurationFile_Id == v.ConfigurationFile_Id) && (Instance_Name == null || string.Equals(v.Instance_Name, Instance_Name, StringComparison.OrdinalIgnoreCase)) && (Version_Number == null || v.Version_Number == Version_Number))
                        .OrderByDescending(v => v.Version_Number)
                        .ToList()
                };
            });
        }

        private static bool Matches(int? column, int? argument) => column == null || column == argument;
        private static bool Matches(string column, string argument) => column == null || string.Equals(column, argument, StringComparison.OrdinalIgnoreCase);
        private static StoredProcedure<TResult> Proc<TResult>(Func<TResult> body)
        {
            return new StoredProcedure<TResult>(() =>
            {
                lock (sync)
                {
                    return body();
                }
            });
        }
        private static RowsProcedure<TRow> Query<TRow>(Func<IEnumerable<TRow>> query)
        {
            return new RowsProcedure<TRow>(() =>
            {
                lock (sync)
                {
                    return query().ToList();
                }
            });
        }
        private static StoredProcedure<int> Update<TRow>(Func<TRow, bool> where, Action<TRow> set)
        {
            return Proc(() =>
            {
                var rows = Rows<TRow>().Where(where).ToList();
                rows.ForEach(set);
                return rows.Count;
            });
        }
        private static List<TRow> Rows<TRow>() => (List<TRow>)GetTable(typeof(TRow));
        private static IList GetTable(Type type)
        {
            if (!tables.TryGetValue(type, out var table))
                tables[type] = table = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
            return table;
        }
        private static object ConvertValue(string value, Type type)
        {
            var underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null && value.Length == 0)
                return null;

            type = underlying ?? type;
            if (type == typeof(string))
                return value;
            if (type == typeof(byte[]))
                return Encoding.UTF8.GetBytes(value);
            if (type == typeof(bool))
                return value is "Y" or "N" ? value == "Y" : bool.Parse(value);
            if (type == typeof(DateTime))
                return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            if (type.IsEnum)
                return Enum.Parse(type, value, true);
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }
}

namespace Privobex.BuildMaster.Data.StoredProcedures
{
    public class StoredProcedure<TResult>
    {
        private readonly Func<TResult> execute;

        internal StoredProcedure(Func<TResult> execute)
        {
            this.execute = execute;
        }

        public TResult Execute() => this.execute();
    }

    public sealed class RowsProcedure<TRow> : StoredProcedure<List<TRow>>
    {
        internal RowsProcedure(Func<List<TRow>> execute)
            : base(execute)
        {
        }

        public IEnumerable<TRow> Enumerate() => this.Execute();
    }

    public sealed class DeploymentPlanResultSet
    {
        public List<DeploymentPlans> DeploymentPlans { get; set; }
        public List<DeploymentPlanActionGroups_Extended> DeploymentPlanActionGroups_Extended { get; set; }
        public List<ActionGroupActions_Extended> ActionGroupActions_Extended { get; set; }
    }

    public sealed class ReleaseResultSet
    {
        public List<Releases_Extended> Releases_Extended { get; set; }
        public List<ReleaseDeployables_Extended> ReleaseDeployables_Extended { get; set; }
        public List<ReleaseConfigurationFiles> ReleaseConfigurationFiles { get; set; }
    }

    public sealed class ConfigurationFileResultSet
    {
        public List<ConfigurationFiles_Extended> ConfigurationFiles_Extended { get; set; }
        public List<ConfigurationFileVersions> ConfigurationFileVersions { get; set; }
    }
}
