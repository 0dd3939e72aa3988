// Stand-in for the server's operation model (Privobex.BuildMaster.Extensibility.Operations).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Operations
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ScriptAliasAttribute : Attribute
    {
        public ScriptAliasAttribute(string alias)
        {
            this.Alias = alias;
        }

        public string Alias { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TagAttribute : Attribute
    {
        public TagAttribute(string tag)
        {
            this.Tag = tag;
        }

        public string Tag { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class OperationPropertiesAttribute : ExtensionPropertiesAttribute
    {
        public OperationPropertiesAttribute(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Description { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredAttribute : Attribute
    {
    }

    public interface IOperationExecutionContext
    {
        AgentBase Agent { get; }
        int? ApplicationId { get; }
        int? DeployableId { get; }
        string DeployableName { get; }
        string ReleaseNumber { get; }
        string BuildNumber { get; }
        int ExecutionId { get; }
        CancellationToken CancellationToken { get; }
        IExecuterContext ExecuterContext { get; }
        IDeployableInfo GetDeployable(string deployableName);
        string ResolvePath(string path);
    }

    public interface IDeployableInfo
    {
        int DeployableId { get; }
        bool IsImported { get; }
    }

    public interface IRemoteOperationExecutionContext
    {
        CancellationToken CancellationToken { get; }
    }

    public interface IExecutingOperation
    {
        Task ExecuteAsync(IOperationExecutionContext context);
    }

    public interface IOperationConfiguration
    {
        OperationConfigurationValue this[string propertyName] { get; }
    }

    public struct OperationConfigurationValue
    {
        private readonly string value;

        public OperationConfigurationValue(string value)
        {
            this.value = value;
        }

        public static implicit operator string(OperationConfigurationValue value) => value.value;

        public static explicit operator string[](OperationConfigurationValue value)
        {
            if (value.value == null)
                return null;

            var text = value.value.Trim();
            if (text.StartsWith("@(") && text.EndsWith(")"))
                return text.Substring(2, text.Length - 3).Split(',').Select(i => i.Trim()).Where(i => i.Length > 0).ToArray();

            return new[] { text };
        }

        public override string ToString() => this.value;
    }

    public abstract class Operation : ILogger
    {
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public void Log(MessageLevel logLevel, string message)
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));
        }

        public void LogDebug(string message, params object[] args) => LoggerExtensions.LogDebug(this, message, args);
        public void LogInformation(string message, params object[] args) => LoggerExtensions.LogInformation(this, message, args);
        public void LogWarning(string message, params object[] args) => LoggerExtensions.LogWarning(this, message, args);
        public void LogError(string message, params object[] args) => LoggerExtensions.LogError(this, message, args);

        public ExtendedRichDescription GetDescription2(IOperationConfiguration config)
        {
            return this.GetDescription(config);
        }

        protected virtual ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            var name = this.GetType().GetCustomAttribute<OperationPropertiesAttribute>()?.Name
                ?? this.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName
                ?? this.GetType().Name;
            return new ExtendedRichDescription(new RichDescription(name));
        }
    }

    public abstract class ExecuteOperation : Operation, IExecutingOperation
    {
        protected static Task Complete => Task.CompletedTask;

        public abstract Task ExecuteAsync(IOperationExecutionContext context);
    }

    public interface IConvertedOperation
    {
        Type OperationType { get; }
        string DefaultArgument { get; }
        Dictionary<string, string> GetNamedArguments();
    }

    public sealed class ConvertedOperation<TOperation> : IConvertedOperation where TOperation : Operation
    {
        private readonly TOperation operation;
        private readonly Dictionary<string, string> extraArguments = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ConvertedOperation()
        {
        }
        public ConvertedOperation(TOperation operation)
        {
            this.operation = operation;
        }

        public Type OperationType => typeof(TOperation);

        public string DefaultArgument
        {
            get
            {
                var name = typeof(TOperation).GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
                if (this.operation == null || string.IsNullOrEmpty(name))
                    return null;

                return FormatValue(typeof(TOperation).GetProperty(name).GetValue(this.operation));
            }
        }

        public string this[string argumentName]
        {
            get => this.extraArguments.TryGetValue(argumentName, out var value) ? value : null;
            set => this.extraArguments[argumentName] = value;
        }

        public static implicit operator ConvertedOperation<TOperation>(TOperation operation) => new ConvertedOperation<TOperation>(operation);

        public Dictionary<string, string> GetNamedArguments()
        {
            var args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var defaultName = typeof(TOperation).GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
            if (this.operation != null)
            {
                foreach (var property in typeof(TOperation).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var alias = property.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault()?.Alias;
                    if (alias == null || property.Name == defaultName)
                        continue;

                    var value = property.GetValue(this.operation);
                    if (value == null || (value is bool b && !b))
                        continue;

                    args[alias] = FormatValue(value);
                }
            }

            foreach (var arg in this.extraArguments)
            {
                if (arg.Value != null)
                    args[arg.Key] = arg.Value;
            }

            return args;
        }

        private static string FormatValue(object value)
        {
            if (value == null)
                return null;
            if (value is bool b)
                return b ? "true" : "false";
            if (value is string s)
                return s;
            if (value is IEnumerable list)
                return new ProcessedString(new ArrayTextValue(list.Cast<object>().Select(i => new LiteralTextValue(i?.ToString())))).ToString();

            return value.ToString();
        }
    }

    public interface IActionOperationConverter<TAction, TOperation> where TOperation : Operation
    {
        ConvertedOperation<TOperation> ConvertActionToOperation(TAction action, IActionConverterContext context);
    }

    public interface IActionConverterContext : ILogger
    {
        string ActionServerName { get; }
        string ActionGroupServerName { get; }
        string ConvertLegacyExpression(string legacyExpression);
        MaskingContext ConvertLegacyMask(IEnumerable<string> legacyMasks, bool recursive);
    }

    public sealed class ExtensionComponent<TProperties> where TProperties : ExtensionPropertiesAttribute
    {
        public ExtensionComponent(Type componentType, TProperties properties)
        {
            this.ComponentType = componentType;
            this.Properties = properties;
        }

        public Type ComponentType { get; }
        public TProperties Properties { get; }
        public string Name => this.Properties.Name;
    }

    public static class ExtensionsManager
    {
        public static IEnumerable<ExtensionComponent<TProperties>> GetComponentsByProperties<TProperties>() where TProperties : ExtensionPropertiesAttribute
        {
            return from assembly in AppDomain.CurrentDomain.GetAssemblies()
                   where !assembly.IsDynamic
                   from type in GetTypes(assembly)
                   where !type.IsAbstract
                   let properties = type.GetCustomAttribute<TProperties>()
                   where properties != null
                   select new ExtensionComponent<TProperties>(type, properties);
        }

        private static Type[] GetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null).ToArray();
            }
        }
    }
}
