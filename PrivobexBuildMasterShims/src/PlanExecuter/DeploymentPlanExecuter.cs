/*
 * Runs a deployment plan on an ExecuterThread and mirrors its progress into execution log scopes
 * stored through stored procedures. The constructor loads the release's deployables, wraps the
 * plan, opens a root log scope keyed by the executer's thread identifier and subscribes to the
 * executer's message and scope events. During the run the executer calls back through the
 * host-environment members to evaluate expressions, run legacy actions or operations, switch to
 * deployable, server or directory contexts and read variables. ExecuteAsync then cleans temp
 * directories on every server resolved during the run and records the execution as failed or
 * succeeded. The logScopes map is the shared state: scope entry adds loggers, scope exit removes
 * them, and action runs read parent scope sequences from it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Properties;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;

using Logger = Privobex.Diagnostics.Logger;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Shims.Operations;
using Privobex.Serialization;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    /// <summary>
    /// Host environment for one execution; construct it, then call ExecuteAsync once, optionally
    /// calling Cancel from elsewhere while it runs.
    /// </summary>
    public sealed class DeploymentPlanExecuter : IExecutionHostEnvironment
    {
        private ExecuterThread executer;
        private readonly BuildMasterExecutionContext defaultContext;
        /// <summary>
        /// Filled lazily by GetServer and read by CleanTempDirectories; always accessed under a
        /// lock on this dictionary, and names compare case-insensitively so "WEB01" and "web01"
        /// share one entry.
        /// </summary>
        private Dictionary<string, ServerInfo> servers = new Dictionary<string, ServerInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled only in the constructor, keyed by DeployableInfo.ToString() ignoring case;
        /// Dictionary.Add throws if two deployables produce the same key.
        /// </summary>
        private Dictionary<string, DeployableInfo> deployables = new Dictionary<string, DeployableInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each executer scope to the logger of its database log scope; a concurrent
        /// dictionary lets scope events and action callbacks touch it without an explicit lock.
        /// </summary>
        private ConcurrentDictionary<ScopeIdentifier, ScopedLogger> logScopes = new ConcurrentDictionary<ScopeIdentifier, ScopedLogger>();

        public DeploymentPlanExecuter(BuildExecutions_Extended execution, ScopedStatementBlock plan)
        {
            this.Execution = execution;

            // Every deployable of the execution's release is loaded up front, so GetDeployable
            // never queries the database.
            foreach (var d in Privobex.BuildMaster.Data.StoredProcs.Releases_GetRelease(execution.Application_Id, execution.Release_Number).Execute().ReleaseDeployables_Extended)
            {
                var info = new DeployableInfo(d);
                this.deployables.Add(info.ToString(), info);
            }

            // The plan is wrapped in an anonymous block so the executer runs it as a single
            // top-level statement.
            this.executer = new ExecuterThread(new AnonymousBlockStatement(plan), this) { VerboseLogging = true };

            // The root log scope has an empty name and no parent; its sequence backs the logger
            // that ExecuteAsync and CleanTempDirectories later look up by the thread identifier.
            int executionScopeId = Privobex.BuildMaster.Data.StoredProcs.Executions_CreateLogScope(execution.Execution_Id, new byte[0], null, DateTime.UtcNow).Execute().Value;
            this.logScopes[new ScopeIdentifier(this.executer.ExecuterThreadIdentifier)] = new ScopedLogger(this.Execution.Execution_Id, executionScopeId);

            // Serves as DefaultExternalContext; every other context is derived from it through the
            // With... methods.
            this.defaultContext = new BuildMasterExecutionContext(this);

            // Handlers are attached before ExecuteAsync, so scopes entered and messages logged
            // from the first statement onward are recorded.
            this.executer.MessageLogged += this.Executer_MessageLogged;
            this.executer.EnterScope += this.Executer_EnterScope;
            this.executer.ExitScope += this.Executer_ExitScope;
            this.executer.VerboseLogging = true;
        }
        public BuildExecutions_Extended Execution { get; }

        public async Task ExecuteAsync()
        {
            // Start pessimistic; only a completed executer run can replace this with its own
            // status.
            var result = ExecutionStatus.Error;

            try
            {
                result = await this.executer.ExecuteAsync();
            }
            catch (Exception ex)
            {
                // ExecutionFailureException is not logged here, only mapped to Error; other
                // exceptions go to the root scope or, if that logger is gone, to the global
                // Logger.
                if (!(ex is ExecutionFailureException))
                {
                    var logger = this.logScopes.GetValueOrDefault(new ScopeIdentifier(this.executer.ExecuterThreadIdentifier));
                    if (logger != null)
                        logger.LogError("Unhandled exception in executer: " + ex.ToString());
                    else
                        Logger.Log(MessageLevel.Error, "Unhandled exception in executer.", "DeploymentPlanExecuter", ex.ToString());
                }

                result = ExecutionStatus.Error;
            }
            finally
            {
                try
                {
                    // Cleanup failures are swallowed so the completion record below is still
                    // written.
                    await this.CleanTempDirectories();
                }
                catch
                {
                }

                // Any status ordered at or above Error marks the execution Failed; anything lower
                // marks it Succeeded.
                StoredProcs
                    .Executions_CompleteExecution(this.Execution.Execution_Id, result >= ExecutionStatus.Error ? Data.Domains.ExecutionStatus.Failed : Data.Domains.ExecutionStatus.Succeeded, null)
                    .Execute();
            }
        }
        public void Cancel()
        {
            this.executer.Cancel();
        }
        /// <summary>
        /// Parses the text into a ProcessedString and evaluates it synchronously against the
        /// BuildMaster context bound to the current executer context; the external context must be
        /// a BuildMasterExecutionContext or the cast throws.
        /// </summary>
        public Task<RuntimeValue> EvaluateExpressionAsync(string expression, IExecuterContext context)
        {
            var processed = ProcessedString.Parse(expression);
            var bmContext = (BuildMasterExecutionContext)context.ExternalContext;
            var evaluationContext = new ExecutionVariableEvaluationContext(bmContext.WithExecuterContext(context));
            return Task.FromResult(processed.Evaluate(evaluationContext));
        }
        /// <summary>
        /// Takes one of two paths: "Execute-LegacyAction" runs a persisted legacy action, and any
        /// other name is resolved to an operation type by its script alias.
        /// </summary>
        async Task<ActionExecutionResult> IExecutionHostEnvironment.ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context)
        {
            var bmContext = ((BuildMasterExecutionContext)context.ExternalContext).WithExecuterContext(context);

            if (OtterScriptSymbolComparer.Instance.Equals(actionStatement.ActionName.Name, "Execute-LegacyAction"))
            {
                var profile = actionStatement.Arguments.GetValueOrDefault("Profile");
                // The Config argument holds the action serialized as persisted-object XML; Profile
                // is optional.
                var config = (Privobex.BuildMaster.Extensibility.Actions.ActionBase)Util.Persistence.DeserializeFromPersistedObjectXml(actionStatement.Arguments["Config"]);

                LegacyActionExecutionContext actx;
                // With a server in context an agent-based context is built; if the action is not
                // agent-based, the as cast passes null.
                if (bmContext.ServerId != null)
                    actx = new LegacyAgentBasedActionExecutionContext(bmContext, config as AgentBasedActionBase);
                else
                    actx = new LegacyActionExecutionContext(bmContext);

                var variableContext = new StandardVariableEvaluationContext(actx, actx.Variables);

                // Variables are replaced in the action's persistent properties before the action
                // runs, using the legacy context's variables.
                Util.Variables.ApplyVariableReplacementsToPersistentProperties(config, variableContext);

                // The extension configuration is looked up by "TypeFullName,AssemblyName" plus the
                // profile name; First throws if a profile is given but no row matches.
                var extConfig = !string.IsNullOrEmpty(profile) ? StoredProcs.ExtensionConfiguration_GetConfiguration($"{config.GetType().FullName},{config.GetType().Assembly.GetName().Name}", profile).Execute().First() : null;

                string configString = config.GetActionDescription().ShortDescription.ToString();

                // The action's scope is named after its short description and nested under the
                // current scope's sequence when one is registered, otherwise at top level.
                int actionScopeId = StoredProcs.Executions_CreateLogScope(
                    this.Execution.Execution_Id,
                    PrivobexLib.UTF8Encoding.GetBytes(configString),
                    context.ScopeName == null ? null : this.logScopes.GetValueOrDefault(context.ScopeName)?.ScopeSequence,
                    DateTime.UtcNow
                ).Execute().Value;

                var legacyExecuter = new LegacyActionExecuter(config, actx, extConfig?.ExtensionConfiguration_Id);

                try
                {
                    // Each legacy message becomes a log entry in the action's scope; database
                    // errors are swallowed so a failed write does not abort the action.
                    legacyExecuter.MessageLogged += (s, e) =>
                    {
                        try
                        {
                            StoredProcs.Executions_AddLogEntry(
                                this.Execution.Execution_Id,
                                actionScopeId,
                                (int)e.Level,
                                PrivobexLib.UTF8Encoding.GetBytes(e.Message),
                                DateTime.UtcNow
                            ).Execute();
                        }
                        catch { }
                    };

                    actx.Initialize();

                    legacyExecuter.ExecuteAction(false, false);

                    // Cleanup of the legacy context runs only after a run that logged no error.
                    if (!legacyExecuter.ErrorLogged)
                        actx.Cleanup();

                    return legacyExecuter.ErrorLogged ? ExecutionStatus.Error : ExecutionStatus.Normal;
                }
                catch (Exception ex)
                {
                    legacyExecuter.LogError("Unhandled exception: " + ex.ToString());
                    return ExecutionStatus.Error;
                }
                finally
                {
                    // The scope is completed whether the action succeeded, logged errors or threw.
                    StoredProcs
                        .Executions_CompleteLogScope(this.Execution.Execution_Id, actionScopeId, DateTime.UtcNow)
                        .Execute();
                }
            }

            // Scans every loaded non-dynamic assembly for a concrete exported IExecutingOperation
            // whose ScriptAlias matches the action name under OtterScript symbol comparison; First
            // throws if none matches.
            var operationType = (from assembly in AppDomain.CurrentDomain.GetAssemblies()
                                 where !assembly.IsDynamic
                                 from type in assembly.GetExportedTypes()
                                 where !type.IsAbstract && typeof(IExecutingOperation).IsAssignableFrom(type)
                                 let scriptAlias = type.GetCustomAttribute<ScriptAliasAttribute>()
                                 where scriptAlias != null && OtterScriptSymbolComparer.Instance.Equals(scriptAlias.Alias, actionStatement.ActionName.Name)
                                 select type).First();

            var operation = (Operation)SlimActivator.CreateInstance(operationType);

            // The first positional argument, when present, is passed as the operation's default
            // argument.
            ScriptPropertyMapper.SetProperties(operation, actionStatement.Arguments, actionStatement.PositionalArguments.Count > 0 ? actionStatement.PositionalArguments[0] : null, bmContext);

            string desc;
            // The description is the short text plus the long text when present; any failure falls
            // back to the DisplayName attribute, then the type's full name.
            try
            {
                var details = GetOperationDescription(operationType, actionStatement);
                desc = details.ShortDescription.ToString();
                if (details.LongDescription != null)
                    desc += " " + details.LongDescription.ToString();
            }
            catch
            {
                desc = operationType.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName ?? operationType.FullName;
            }

            // The indexer requires the current scope to be registered in logScopes, otherwise
            // KeyNotFoundException is thrown before the operation runs.
            int operationScopeId = StoredProcs.Executions_CreateLogScope(
                this.Execution.Execution_Id,
                PrivobexLib.UTF8Encoding.GetBytes(desc),
                this.logScopes[context.ScopeName].ScopeSequence,
                DateTime.UtcNow
            ).Execute().Value;

            // Set by the handler below; a single message at Error level or above makes the result
            // Error even when ExecuteAsync returns normally.
            bool errorLogged = false;

            operation.MessageLogged += (s, e) =>
            {
                errorLogged |= e.Level >= MessageLevel.Error;

                StoredProcs.Executions_AddLogEntry(
                    this.Execution.Execution_Id,
                    operationScopeId,
                    (int)e.Level,
                    PrivobexLib.UTF8Encoding.GetBytes(e.Message ?? string.Empty),
                    DateTime.UtcNow
                ).Execute();
            };

            try
            {
                // A type that is not IExecutingOperation raises here, which the catch turns into
                // an Error status.
                if (!(operation is IExecutingOperation executingOperation))
                    throw new InvalidOperationException();

                await executingOperation.ExecuteAsync(bmContext);

                return errorLogged ? ExecutionStatus.Error : ExecutionStatus.Normal;
            }
            catch (Exception ex)
            {
                operation.LogError("Unhandled exception: " + ex.ToString());
                return ExecutionStatus.Error;
            }
            finally
            {
                StoredProcs
                    .Executions_CompleteLogScope(this.Execution.Execution_Id, operationScopeId, DateTime.UtcNow)
                    .Execute();
            }
        }
        object IExecutionHostEnvironment.DefaultExternalContext => this.defaultContext;
        /// <summary>
        /// Unknown deployables return SkipToken so the executer skips that block; unknown servers
        /// throw; directories are passed through unchecked; any other context type throws
        /// ArgumentException.
        /// </summary>
        object IExecutionHostEnvironment.GetExternalContext(string contextType, string contextValue, IExecuterContext currentContext)
        {
            var bmContext = (BuildMasterExecutionContext)currentContext.ExternalContext;
            if (string.Equals(contextType, "deployable", StringComparison.OrdinalIgnoreCase))
            {
                var deployable = this.GetDeployable(contextValue);
                if (deployable == null)
                    return ExecuterThread.SkipToken;
                else
                    return bmContext.WithDeployable(deployable);
            }
            else if (string.Equals(contextType, "server", StringComparison.OrdinalIgnoreCase))
            {
                var server = this.GetServer(contextValue);
                if (server == null)
                    throw new ArgumentNullException("Invalid server.");
                else
                    return bmContext.WithServer(server);
            }
            else if (string.Equals(contextType, "directory", StringComparison.OrdinalIgnoreCase))
            {
                return bmContext.WithDirectory(contextValue);
            }
            else
            {
                throw new ArgumentException();
            }
        }
        /// <summary>
        /// Fetches all variable values visible from the current context's environment, server,
        /// application group, application, deployable, release, build and execution, and keeps the
        /// first row whose name matches ignoring case; no match returns null.
        /// </summary>
        IRuntimeVariable IExecutionHostEnvironment.TryGetGlobalVariable(RuntimeVariableName variableName, IExecuterContext context)
        {
            var bmContext = (BuildMasterExecutionContext)context.ExternalContext;
            var value = StoredProcs
                .Variables_GetVariableValues(
                    IncludeEnvironments: bmContext.EnvironmentId,
                    IncludeServers: bmContext.ServerId,
                    IncludeApplicationGroups: bmContext.ApplicationGroupId,
                    IncludeApplications: bmContext.ApplicationId,
                    IncludeDeployables: bmContext.DeployableId,
                    IncludeReleases: bmContext.ReleaseNumber,
                    IncludeBuilds: bmContext.BuildNumber,
                    Force_Execution_Id: bmContext.ExecutionId
                )
                .Enumerate()
                .FirstOrDefault(v => string.Equals(v.Variable_Name, variableName.Name, StringComparison.OrdinalIgnoreCase));
            
            if (value == null)
                return null;

            return new BmVariable(value.Variable_Name, value.Value_Text);
        }
        /// <summary>
        /// Global templates are never supplied; always returns null.
        /// </summary>
        NamedTemplate IExecutionHostEnvironment.TryGetGlobalTemplate(string templateName)
        {
            return null;
        }

        /// <summary>
        /// Read-only scalar variable holding the text value from the database.
        /// </summary>
        private sealed class BmVariable : IRuntimeVariable
        {
            private readonly string value;
            public BmVariable(string name, string value)
            {
                this.Name = new RuntimeVariableName(name, RuntimeValueType.Scalar);
                this.value = value;
            }
            public RuntimeVariableName Name { get; }
            public RuntimeValue GetValue()
            {
                // The string is returned as a RuntimeValue through its conversion from string.
                return this.value;
            }
        }

        /// <summary>
        /// Returns a cached ServerInfo, or resolves it and on first resolution creates the
        /// execution base directory on the server's agent, ignoring failures; a null result is not
        /// cached, so an unknown name is looked up again on every call.
        /// </summary>
        internal ServerInfo GetServer(string serverName)
        {
            ServerInfo info;

            lock (this.servers)
            {
                if (!this.servers.TryGetValue(serverName, out info))
                {
                    info = ServerInfo.GetServerInfo(serverName);
                    if (info != null)
                    {
                        var fileOps = info.Agent.GetService<IFileOperationsExecuter>();
                        try
                        {
                            fileOps.CreateDirectory(fileOps.GetExecutionBaseDirectory(new Privobex.BuildMaster.Extensibility.SimpleBuildMasterContext(null, this.defaultContext.ApplicationId, null, null, null, this.defaultContext.ExecutionId, null, null, null)));
                        }
                        catch
                        {
                        }
                        this.servers.Add(serverName, info);
                    }
                }
            }

            return info;
        }
        /// <summary>
        /// Returns null when no deployable has that name, compared without case.
        /// </summary>
        internal DeployableInfo GetDeployable(string deployableName)
        {
            return this.deployables.GetValueOrDefault(deployableName);
        }

        /// <summary>
        /// Builds the description from a fresh, unconfigured instance and a configuration read from
        /// the statement, separate from the instance that executes.
        /// </summary>
        private static ExtendedRichDescription GetOperationDescription(Type operationType, ActionStatement statement)
        {
            if (operationType == null)
                throw new ArgumentNullException(nameof(operationType));

            if (statement == null)
                throw new ArgumentNullException(nameof(statement));

            var instance = (Operation)SlimActivator.CreateInstance(operationType);
            var config = new OperationConfiguration(operationType, statement);
            return instance.GetDescription2(config);
        }
        /// <summary>
        /// Executer messages are prefixed "EXEC: " and go to the scope that raised them; that scope
        /// must already be registered.
        /// </summary>
        private void Executer_MessageLogged(object sender, LogEventArgs e)
        {
            this.logScopes[e.ScopeName].Log(e.Level, "EXEC: " + e.Message);
        }
        /// <summary>
        /// Pop yields the parent scope identifier when the scope has names; the new database scope
        /// is nested under the parent's sequence, or placed at top level if the parent has no
        /// logger.
        /// </summary>
        private void Executer_EnterScope(object sender, ScopeEventArgs e)
        {
            var parent = e.Scope.Names.Count > 0 ? e.Scope.Pop() : null;
            int newScopeId = StoredProcs.Executions_CreateLogScope(
                this.Execution.Execution_Id,
                new UTF8Encoding(false).GetBytes(e.Scope.LocalName),
                parent == null ? null : this.logScopes.GetValueOrDefault(parent)?.ScopeSequence,
                DateTime.UtcNow
            ).Execute().Value;

            this.logScopes[e.Scope] = new ScopedLogger(this.Execution.Execution_Id, newScopeId);
        }
        /// <summary>
        /// Completes the database scope and forgets the logger; a scope never registered is
        /// ignored.
        /// </summary>
        private void Executer_ExitScope(object sender, ScopeEventArgs e)
        {
            ScopedLogger logger;
            if (this.logScopes.TryRemove(e.Scope, out logger))
            {
                StoredProcs.Executions_CompleteLogScope(
                    logger.ExecutionId,
                    logger.ScopeSequence,
                    DateTime.UtcNow
                ).Execute();
            }
        }
        /// <summary>
        /// Runs only when unique execution temp directories are configured; the server list is
        /// copied under the lock, then every server's directory is deleted in parallel, and WhenAll
        /// rethrows if any deletion fails.
        /// </summary>
        private async Task CleanTempDirectories()
        {
            if (CoreExConfig.UseUniqueExecutionTempDirectory)
            {
                var logger = this.logScopes.GetValueOrDefault(new ScopeIdentifier(this.executer.ExecuterThreadIdentifier));

                logger?.LogDebug("Cleaning up...");

                ServerInfo[] servers;
                lock (this.servers)
                    servers = this.servers.Values.ToArray();

                var tasks = new Task[servers.Length];
                for (int i = 0; i < servers.Length; i++)
                    tasks[i] = servers[i].DeleteExecutionTempDirectoryAsync(this.Execution.Execution_Id, logger);

                await Task.WhenAll(tasks);

                logger?.LogDebug("Cleanup complete.");
            }
        }
    }
}
