// Stand-in for the server's legacy action base types and their executer (Privobex.BuildMaster.Extensibility.Actions).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;

[assembly: InternalsVisibleTo("Privobex.BuildMaster.Shims")]

namespace Privobex.BuildMaster.Extensibility.Actions
{
    public interface IActionCancellationToken
    {
        bool IsCancellationRequested { get; }
        void ThrowIfCancellationRequested();
    }

    public interface IActionExecutionContext
    {
        IActionCancellationToken CancellationToken { get; }
        int? ApplicationGroupId { get; }
        int ApplicationId { get; }
        string BuildNumber { get; }
        int? DeployableId { get; }
        int EnvironmentId { get; }
        int ExecutionId { get; }
        int ExecutionPlanActionId { get; }
        long NumericReleaseNumber { get; }
        string ReleaseNumber { get; }
        int? ServerId { get; }
        int? WorkflowId { get; }
        IDictionary<string, string> Variables { get; }
    }

    public interface IAgentBasedActionExecutionContext : IActionExecutionContext
    {
        AgentBase Agent { get; }
        string ApplicationDirectory { get; }
        string BaseWorkingDirectory { get; }
        string SourceDirectory { get; }
        string TargetDirectory { get; }
        string TempDirectory { get; }
        new int ServerId { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public sealed class ConvertibleToOperationAttribute : Attribute
    {
        public ConvertibleToOperationAttribute(Type converterType)
        {
            this.ConverterType = converterType;
        }

        public Type ConverterType { get; }
    }

    public abstract class ActionBase : IExtensible, ILogger
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        protected IActionExecutionContext Context { get; private set; }

        public virtual ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(new RichDescription(this.GetType().Name));
        }

        public void Log(MessageLevel level, string message)
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(level, message));
        }

        internal void Run(IActionExecutionContext context)
        {
            this.Context = context;
            this.Execute();
        }

        protected internal virtual void Execute()
        {
            this.Log(MessageLevel.Error, this.GetType().Name + " cannot be run by this server; it can only be imported.");
        }
    }

    public abstract class AgentBasedActionBase : ActionBase
    {
        public string OverriddenSourceDirectory { get; set; }
        public string OverriddenTargetDirectory { get; set; }

        protected new IAgentBasedActionExecutionContext Context => base.Context as IAgentBasedActionExecutionContext;
    }

    public abstract class ActionExecuterBase
    {
        protected ActionExecuterBase(ActionBase action, int? extensionConfigurationId)
        {
            this.Action = action;
            this.ExtensionConfigurationId = extensionConfigurationId;
        }

        public ActionBase Action { get; }
        public int? ExtensionConfigurationId { get; }

        public void ExecuteAction(bool resumeNextOnFailure, bool logFailureAsWarning)
        {
            try
            {
                this.Action.Run(this.GetExecutionContext());
            }
            catch (Exception ex)
            {
                var level = resumeNextOnFailure || logFailureAsWarning ? MessageLevel.Warning : MessageLevel.Error;
                this.Action.Log(level, this.Action.GetType().Name + " failed: " + ex.Message);
            }
        }

        protected internal abstract IActionExecutionContext GetExecutionContext();
    }
}
