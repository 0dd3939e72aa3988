// Stand-in for the server's legacy provider base types that extensions derive from (Privobex.BuildMaster.Extensibility.Providers.*).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Providers
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProviderPropertiesAttribute : ExtensionPropertiesAttribute
    {
        public ProviderPropertiesAttribute(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Description { get; }
    }

    public sealed class LogReceivedEventArgs : EventArgs
    {
        public LogReceivedEventArgs(MessageLevel logLevel, string message)
        {
            this.LogLevel = logLevel;
            this.Message = message;
        }

        public MessageLevel LogLevel { get; }
        public string Message { get; }
    }

    public abstract class ProviderBase : IExtensible, ILogger, IDisposable
    {
        private bool ownsAgent;

        public event EventHandler<LogReceivedEventArgs> LogReceived;
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        protected AgentBase Agent { get; private set; }

        public void SetAgent(AgentBase agent, bool ownsAgent)
        {
            this.Agent = agent;
            this.ownsAgent = ownsAgent;
        }

        public void Log(MessageLevel logLevel, string message)
        {
            this.LogReceived?.Invoke(this, new LogReceivedEventArgs(logLevel, message));
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));
        }

        public virtual void Dispose()
        {
            if (this.ownsAgent)
                (this.Agent as IDisposable)?.Dispose();
        }
    }
}

namespace Privobex.BuildMaster.Extensibility.Providers.SourceControl
{
    public abstract class SourceControlProviderBase : ProviderBase
    {
        public abstract void GetLatest(string sourcePath, string targetPath);
    }

    public interface ILabelingProvider
    {
        void ApplyLabel(string label, string sourcePath);
        void GetLabeled(string label, string sourcePath, string targetPath);
    }
}

namespace Privobex.BuildMaster.Extensibility.Providers.Database
{
    public abstract class DatabaseProviderBase : ProviderBase
    {
    }

    public interface IBackupProvider
    {
        void BackupDatabase(string databaseName, string destinationPath);
    }

    public sealed class ChangeScriptHistory
    {
        public ChangeScriptHistory(int scriptId, string scriptName)
        {
            this.ScriptId = scriptId;
            this.ScriptName = scriptName;
        }

        public int ScriptId { get; }
        public string ScriptName { get; }
    }

    public sealed class ExecutionResult
    {
        public enum Results
        {
            Success,
            Failed
        }

        public ExecutionResult(Results result, string log)
        {
            this.Result = result;
            this.Log = log;
        }

        public Results Result { get; }
        public string Log { get; }
    }

    public interface IChangeScriptProvider
    {
        bool IsDatabaseInitialized();
        void InitializeDatabase();
        long GetSchemaVersion();
        IEnumerable<ChangeScriptHistory> GetChangeHistory();
        ExecutionResult ExecuteChangeScript(long numericReleaseNumber, int scriptId, string scriptName, string scriptText);
    }

    public static class ChangeScripterGenerator
    {
        public sealed class ScriptInfo
        {
            public string Name { get; set; }
            public string Text { get; set; }
        }

        public static Stream GenerateChangeScripter(Type providerType, int applicationId, int? deployableId, string releaseNumber, string connectionString, IEnumerable<ScriptInfo> additionalScripts)
        {
            var sequence = StoredProcs.Releases_GetRelease(applicationId, releaseNumber).Execute()?.Releases_Extended?.FirstOrDefault()?.Release_Sequence ?? long.MaxValue;
            var scripts = StoredProcs.DatabaseChangeScripts_GetChangeScripts(applicationId, deployableId, null, null).Enumerate()
                .Where(s => s.Numeric_Release_Number <= sequence)
                .OrderBy(s => s.Numeric_Release_Number)
                .ThenBy(s => s.Script_Name)
                .ToList();

            var manifest = new XElement("Package",
                new XAttribute("ProviderType", providerType.AssemblyQualifiedName),
                new XAttribute("ConnectionString", connectionString ?? string.Empty),
                scripts.Select(s => new XElement("Script", new XAttribute("Id", s.Script_Id), new XAttribute("Release", s.Numeric_Release_Number), new XAttribute("Name", s.Script_Name)))
            );

            var stream = new MemoryStream();
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                Write(zip, "package.xml", manifest.ToString());
                foreach (var script in scripts)
                    Write(zip, $"scripts/{script.Script_Id}", script.Script_Text);
                foreach (var script in additionalScripts ?? Enumerable.Empty<ScriptInfo>())
                    Write(zip, "files/" + script.Name.Replace('\\', '/'), script.Text);
            }

            stream.Position = 0;
            return stream;
        }

        private static void Write(ZipArchive zip, string name, string text)
        {
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
                writer.Write(text ?? string.Empty);
        }
    }
}

namespace Privobex.BuildMaster.Extensibility.Providers.IssueTracking
{
    public sealed class IssueTrackerIssue
    {
        public IssueTrackerIssue(string issueId, string issueStatus)
        {
            this.IssueId = issueId;
            this.IssueStatus = issueStatus;
        }

        public string IssueId { get; }
        public string IssueStatus { get; }
    }

    public abstract class IssueTrackingProviderBase : ProviderBase
    {
        public abstract IssueTrackerIssue[] GetIssues(string releaseNumber);
    }

    public interface IContextFilterable
    {
        IssueTrackerIssue[] GetIssues(IOperationExecutionContext context);
    }

    public interface IUpdatingProvider
    {
        bool CanAppendIssueDescriptions { get; }
        bool CanCloseIssues { get; }
        void AppendIssueDescription(string issueId, string textToAppend);
        void CloseIssue(string issueId);
    }
}
