/*
 * Turns one stored action configuration into an execution-engine statement. ImportAction builds a
 * fresh importer per action, forwards its log messages to the caller's logger, and deserializes
 * the action. Transfer-files actions are converted directly. Other types go to a converter named
 * by an attribute, or found by reflection among nested types in the ActionConverters namespace.
 * Anything that yields no statement or throws falls back to an Execute-LegacyAction call carrying
 * the raw configuration, and the result is then wrapped for retry and failure handling from the
 * action's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.Files;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Shims.Operations.Files;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Shims
{
    /// <summary>
    /// Serves both as the context handed to each converter, which uses its mask, expression and
    /// server-name helpers, and as a logger whose messages are raised through MessageLogged.
    /// </summary>
    internal sealed class ActionImporter : IActionConverterContext, ILogger
    {
        private ActionImporter(ActionGroupActions_Extended actionConfig, DeploymentPlanActionGroups_Extended actionGroupConfig)
        {
            this.ActionConfig = actionConfig;
            this.ActionGroupConfig = actionGroupConfig;
        }

        /// <summary>
        /// Raised by Log for every message; ImportAction subscribes to it so warnings reach the
        /// caller's logger.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>
        /// Server for the action itself; when a server variable name is set it takes precedence
        /// over the literal name (see MungeName).
        /// </summary>
        public string ActionServerName => MungeName(this.ActionConfig.Server_Name, this.ActionConfig.Server_Variable_Name);
        public string ActionGroupServerName => MungeName(this.ActionGroupConfig.Server_Name, this.ActionGroupConfig.Server_Variable_Name);

        private ActionGroupActions_Extended ActionConfig { get; }
        private DeploymentPlanActionGroups_Extended ActionGroupConfig { get; }

        /// <summary>
        /// Each call gets its own importer, so no state is shared between actions. The returned
        /// statement is never null: conversion failures fall back to the legacy statement, and only
        /// malformed configuration XML throws to the caller.
        /// </summary>
        public static Statement ImportAction(ActionGroupActions_Extended actionConfig, DeploymentPlanActionGroups_Extended actionGroupConfig, ILogger logger)
        {
            var importer = new ActionImporter(actionConfig, actionGroupConfig);
            importer.MessageLogged += (s, e) => logger.Log(e.Level, e.Message);
            return importer.ImportActionInternal();
        }

        private Statement ImportActionInternal()
        {
            Statement stmt = null;

            try
            {
                // Deserializes the stored XML into its action object; a load failure or an object
                // that is not an ActionBase throws into the catch below.
                var action = (ActionBase)DesignDefinition.Load(this.ActionConfig.Action_Configuration);

                // Transfer-files actions are converted here directly rather than through a
                // converter type.
                if (action is TransferFilesAction tfa)
                {
                    stmt = OperationFormatter.GetOperationStatement(
                        new ConvertedOperation<TransferFilesOperation>(this.Import(tfa))
                    );
                }
                else
                {
                    var convertibleType = action.GetType();
                    // An attribute on the action type takes priority, and the assembly is searched
                    // only when that attribute is absent.
                    var converterType = convertibleType.GetCustomAttribute<ConvertibleToOperationAttribute>()?.ConverterType
                        ?? this.FindInternalImporterType(convertibleType);
                    if (converterType != null)
                    {
                        var operation = this.InvokeActionImporter(converterType, action);
                        // A converter may return null, which leaves stmt null and leads to the
                        // warning and the fallback.
                        if (operation != null)
                            stmt = OperationFormatter.GetOperationStatement(operation);
                    }
                }

                if (stmt == null)
                {
                    this.LogWarning($"{action.GetType().Name} does not have an importer defined.");
                }
            }
            catch (Exception ex)
            {
                // Any failure while loading or converting, including exceptions raised through
                // reflection, is downgraded to a warning so the fallback below still produces a
                // statement.
                this.LogWarning($"An exception occurred trying to import action {this.ActionConfig.Action_Sequence}: {ex.ToString()}");
            }

            if (stmt == null)
            {
                // Reached when no converter exists, a converter returned null, or conversion
                // threw.
                stmt = this.GetLegacyOperationStatement();
            }

            // Retry is applied before the try wrapper, so the try encloses the whole retried block
            // rather than each attempt. For example, Retry_Count 3 with LogFailureAsWarning gives
            // try { retry 3 { action } } with a warn handler.
            if (this.ActionConfig.Retry_Count > 0)
            {
                stmt = new ExecutionDirectiveStatement(
                    ExecutionDirective.Retry,
                    new ScopedStatementBlock(stmt), 
                    this.ActionConfig.Retry_Count
                );
            }

            if (this.ActionConfig.ResumeNextOnFailure_Indicator || this.ActionConfig.LogFailureAsWarning_Indicator)
            {
                // The handler block holds an ErrorStatement when ResumeNextOnFailure is set;
                // otherwise, when only LogFailureAsWarning is set, it holds a WarnStatement.
                stmt = new TryStatement(
                    new ScopedStatementBlock(
                        stmt
                    ),
                    new ScopedStatementBlock(
                        this.ActionConfig.ResumeNextOnFailure_Indicator ? new ErrorStatement() : (Statement)new WarnStatement()
                    )
                );
            }

            return stmt;
        }
        /// <summary>
        /// Builds the fallback call, which passes the action's whole XML as the Config argument.
        /// This runs outside the try above, so malformed XML throws to the caller.
        /// </summary>
        private Statement GetLegacyOperationStatement()
        {
            var config = XElement.Parse(this.ActionConfig.Action_Configuration);

            config.Element("Properties")?.Attribute("Timeout")?.Remove();
            // A non-empty OverriddenSourceDirectory is kept; an empty one is removed along with
            // Timeout.
            if (string.IsNullOrEmpty((string)config.Element("Properties")?.Attribute("OverriddenSourceDirectory")))
            {
                config.Element("Properties")?.Attribute("OverriddenSourceDirectory")?.Remove();
            }

            var namedArgs = new Dictionary<string, string>
            {
                { "Config", config.ToString(SaveOptions.DisableFormatting) }
            };
            // Profile is added only when a configuration profile name is set.
            if (!string.IsNullOrEmpty(this.ActionConfig.Configuration_Profile_Name))
                namedArgs.Add("Profile", this.ActionConfig.Configuration_Profile_Name);

            return new ActionStatement("Execute-LegacyAction", namedArgs);
        }

        /// <summary>
        /// Maps the transfer action field by field. Masks are converted in recursive form, and both
        /// directories go through expression conversion, with "$SourceDirectory" passed to
        /// Util.CoalesceStr as the fallback source.
        /// </summary>
        private TransferFilesOperation Import(TransferFilesAction action)
        {
            var mask = this.ConvertLegacyMask(action.IncludeFileMasks, true);

            return new TransferFilesOperation
            {
                SourceDirectory = this.ConvertLegacyExpression(Util.CoalesceStr(action.SourceDirectory, "$SourceDirectory")),
                TargetDirectory = this.ConvertLegacyExpression(action.TargetDirectory),
                DeleteTarget = action.DeleteTarget,
                Includes = mask.Includes,
                Excludes = mask.Excludes,
                SourceServerName = MungeName(this.ActionConfig.Server_Name, this.ActionConfig.Server_Variable_Name),
                TargetServerName = MungeName(this.ActionConfig.Target_Server_Name, this.ActionConfig.Target_Server_Variable_Name)
            };
        }
        /// <summary>
        /// Looks at types in this assembly's ActionConverters namespace, considering only their
        /// public nested types, for one that implements IActionOperationConverter with the action
        /// type as its first type argument. That argument must match exactly, so a base type does
        /// not count. Returns the first match, or null if none is found.
        /// </summary>
        private Type FindInternalImporterType(Type actionType)
        {
            return (
                from a in typeof(ActionImporter).Assembly.DefinedTypes
                where a.Namespace == typeof(ActionImporter).Namespace + ".ActionConverters"
                from t in a.GetNestedTypes()
                where t.GetInterfaces().Any(
                    i => i.IsGenericType
                    && i.GetGenericTypeDefinition() == typeof(IActionOperationConverter<,>)
                    && i.GetGenericArguments()[0] == actionType
                )
                select t
            ).FirstOrDefault();
        }
        /// <summary>
        /// Selects the converter interface that matches the action's runtime type. First throws
        /// when the converter does not implement it, and the caller's catch turns that into the
        /// fallback. The converter needs a parameterless constructor.
        /// </summary>
        private IConvertedOperation InvokeActionImporter(Type importerType, ActionBase action)
        {
            var converterInterface = importerType.GetInterfaces()
                .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionOperationConverter<,>))
                .Where(i => i.GetGenericArguments()[0] == action.GetType())
                .First();

            var instance = Activator.CreateInstance(importerType);

            // Calls ConvertActionToOperation by reflection with the action and this importer as
            // context; exceptions thrown inside arrive wrapped in TargetInvocationException.
            return (IConvertedOperation)converterInterface.GetMethod("ConvertActionToOperation").Invoke(instance, new object[] { action, this });
        }

        /// <summary>
        /// Returns null when both values are empty, the literal name when no variable is given, and
        /// otherwise the converted variable reference. For example, name "web01" with variable
        /// "Srv" ignores web01 and converts the expression ${Srv}.
        /// </summary>
        private string MungeName(string name, string variableName)
        {
            if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(variableName))
                return null;

            if (string.IsNullOrEmpty(variableName))
                return name;

            var expr = string.Format("${{{0}}}", variableName);
            return this.ConvertLegacyExpression(expr);
        }

        /// <summary>
        /// Splits masks on a leading '!' into includes and excludes. With recursive set, leading
        /// slashes are trimmed and each * becomes **, so ["\*.dll", "!obj\*"] gives includes
        /// ["**.dll"] and excludes ["obj\**"]. Without it, includes pass through unchanged and
        /// excludes only lose the '!' and any leading slashes.
        /// </summary>
        public MaskingContext ConvertLegacyMask(IEnumerable<string> legacyMasks, bool recursive)
        {
            legacyMasks = legacyMasks ?? Enumerable.Empty<string>();

            var includes = legacyMasks
                .Where(m => !m.StartsWith("!"))
                .Select(m => recursive ? m.TrimStart(new[] { '\\', '/' }).Replace("*", "**") : m)
                .ToList();

            var excludes = legacyMasks
                .Where(m => m.StartsWith("!"))
                .Select(m => recursive ? m.Substring(1).TrimStart(new[] { '\\', '/' }).Replace("*", "**") : m.Substring(1).TrimStart(new[] { '\\', '/' }))
                .ToList();

            // Empty lists, including those from a null input, become null rather than empty
            // collections.
            return new MaskingContext(
                includes.Count > 0 ? includes : null,
                excludes.Count > 0 ? excludes : null
            );
        }
        /// <summary>
        /// Returns null for null or empty input. Otherwise it parses the text and converts each
        /// root expression with the ConvertExpression overload chosen at run time by the
        /// expression's actual type, then renders the converted values back to a string.
        /// </summary>
        public string ConvertLegacyExpression(string legacyExpression)
        {
            if (string.IsNullOrEmpty(legacyExpression))
                return null;

            var parsed = VariableExpressionTree.Parse(legacyExpression, VariableSupportCodes.All);

            return new ProcessedString(
                from e in parsed.RootExpressions
                select (TextValueBase)this.ConvertExpression((dynamic)e)
            ).ToString();
        }

        private TextValueBase ConvertExpression(TextExpression expression)
        {
            return new LiteralTextValue(expression.Text);
        }
        /// <summary>
        /// Variable references keep their name as scalar runtime variables.
        /// </summary>
        private TextValueBase ConvertExpression(VariableOrFunctionExpression expression)
        {
            return new VariableTextValue(
                new RuntimeVariableName(expression.VariableOrFunctionName, RuntimeValueType.Scalar)
            );
        }
        /// <summary>
        /// Function arguments are converted recursively through the same run-time overload
        /// dispatch.
        /// </summary>
        private TextValueBase ConvertExpression(FunctionExpression expression)
        {
            return new FunctionTextValue(
                new RuntimeVariableName(expression.FunctionName, RuntimeValueType.Scalar),
                from a in expression.Arguments
                select (TextValueBase)this.ConvertExpression((dynamic)a)
            );
        }
        /// <summary>
        /// For percent-style references, a registered variable function whose LegacyAlias matches
        /// the name case-insensitively supplies its Name; otherwise the original name is kept. A
        /// warning is logged for every such reference.
        /// </summary>
        private TextValueBase ConvertExpression(LegacyVariableOrFunctionExpression expression)
        {
            var variableOrFunctionName = ExtensionsManager.GetComponentsByProperties<VariableFunctionPropertiesAttribute>()
                .FirstOrDefault(f => string.Equals(f.Properties.LegacyAlias, expression.VariableOrFunctionName, StringComparison.OrdinalIgnoreCase))?.Name ?? expression.VariableOrFunctionName;

            var converted = new RuntimeVariableName(variableOrFunctionName, RuntimeValueType.Scalar);
            this.LogWarning($"Converting legacy variable reference %{expression.VariableOrFunctionName}% to {converted}");

            return new VariableTextValue(converted);
        }

        /// <summary>
        /// All logging from the helpers funnels through here to MessageLogged; with no subscriber
        /// the message is dropped.
        /// </summary>
        public void Log(MessageLevel logLevel, string message)
        {
            this.MessageLogged?.Invoke(this, new LogMessageEventArgs(logLevel, message));
        }
    }
}
