// Stand-in for the server's plan-script executer and its host interfaces (Privobex.ExecutionEngine.Executer).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.ExecutionEngine.Executer
{
    public enum ExecutionStatus
    {
        Normal,
        Warning,
        Error
    }

    public sealed class ActionExecutionResult
    {
        public ActionExecutionResult(ExecutionStatus status) => this.Status = status;

        public ExecutionStatus Status { get; }

        public static implicit operator ActionExecutionResult(ExecutionStatus status) => new ActionExecutionResult(status);
    }

    public sealed class ExecutionFailureException : Exception
    {
        public ExecutionFailureException(string message)
            : base(message)
        {
        }
    }

    public sealed class NamedTemplate
    {
    }

    public interface IExecutionHostEnvironment
    {
        object DefaultExternalContext { get; }

        Task<RuntimeValue> EvaluateExpressionAsync(string expression, IExecuterContext context);
        Task<ActionExecutionResult> ExecuteActionAsync(ActionStatement actionStatement, IExecuterContext context);
        object GetExternalContext(string contextType, string contextValue, IExecuterContext currentContext);
        IRuntimeVariable TryGetGlobalVariable(RuntimeVariableName variableName, IExecuterContext context);
        NamedTemplate TryGetGlobalTemplate(string templateName);
    }

    public interface IExecuterContext
    {
        object ExternalContext { get; }
        ScopeIdentifier ScopeName { get; }
        CancellationToken CancellationToken { get; }

        IEnumerable<IRuntimeVariable> GetExecutionVariables();
        IRuntimeVariable TryGetVariable(RuntimeVariableName variableName);
        void SetVariable(RuntimeVariableName variableName, RuntimeValue value);
    }

    public sealed class ScopeIdentifier : IEquatable<ScopeIdentifier>
    {
        private static int lastId;
        private readonly Guid executerThreadIdentifier;
        private readonly int[] ids;

        public ScopeIdentifier(Guid executerThreadIdentifier)
            : this(executerThreadIdentifier, new string[0], new int[0])
        {
        }
        private ScopeIdentifier(Guid executerThreadIdentifier, string[] names, int[] ids)
        {
            this.executerThreadIdentifier = executerThreadIdentifier;
            this.Names = Array.AsReadOnly(names);
            this.ids = ids;
        }

        public IReadOnlyList<string> Names { get; }
        public string LocalName => this.Names.Count > 0 ? this.Names[this.Names.Count - 1] : null;

        public ScopeIdentifier Pop()
        {
            if (this.ids.Length == 0)
                throw new InvalidOperationException("The root scope has no parent.");

            return new ScopeIdentifier(this.executerThreadIdentifier, this.Names.Take(this.ids.Length - 1).ToArray(), this.ids.Take(this.ids.Length - 1).ToArray());
        }
        internal ScopeIdentifier Push(string name)
        {
            return new ScopeIdentifier(this.executerThreadIdentifier, this.Names.Append(name).ToArray(), this.ids.Append(Interlocked.Increment(ref lastId)).ToArray());
        }

        public bool Equals(ScopeIdentifier other) => other != null && other.executerThreadIdentifier == this.executerThreadIdentifier && other.ids.SequenceEqual(this.ids);
        public override bool Equals(object obj) => this.Equals(obj as ScopeIdentifier);
        public override int GetHashCode() => HashCode.Combine(this.executerThreadIdentifier, this.ids.LastOrDefault());
        public override string ToString() => string.Join(" / ", this.Names);
    }

    public sealed class ScopeEventArgs : EventArgs
    {
        public ScopeEventArgs(ScopeIdentifier scope) => this.Scope = scope;

        public ScopeIdentifier Scope { get; }
    }

    public sealed class LogEventArgs : EventArgs
    {
        public LogEventArgs(ScopeIdentifier scopeName, MessageLevel level, string message)
        {
            this.ScopeName = scopeName;
            this.Level = level;
            this.Message = message;
        }

        public ScopeIdentifier ScopeName { get; }
        public MessageLevel Level { get; }
        public string Message { get; }
    }

    public sealed class ExecuterThread
    {
        public static readonly object SkipToken = new object();
        private readonly Statement root;
        private readonly IExecutionHostEnvironment host;
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        private int forcedStatus;

        public ExecuterThread(Statement root, IExecutionHostEnvironment host)
        {
            this.root = root ?? throw new ArgumentNullException(nameof(root));
            this.host = host ?? throw new ArgumentNullException(nameof(host));
        }

        public event EventHandler<LogEventArgs> MessageLogged;
        public event EventHandler<ScopeEventArgs> EnterScope;
        public event EventHandler<ScopeEventArgs> ExitScope;

        public Guid ExecuterThreadIdentifier { get; } = Guid.NewGuid();
        public bool VerboseLogging { get; set; }

        public async Task<ExecutionStatus> ExecuteAsync()
        {
            var context = new ExecuterContext(this.host, null, this.host.DefaultExternalContext, new ScopeIdentifier(this.ExecuterThreadIdentifier), this.cancellation.Token);
            var result = await this.RunAsync(this.root, context);
            return (ExecutionStatus)Math.Max((int)result, this.forcedStatus);
        }
        public void Cancel() => this.cancellation.Cancel();

        private async Task<ExecutionStatus> RunAsync(Statement statement, ExecuterContext context)
        {
            if (this.cancellation.IsCancellationRequested)
            {
                this.Log(context, MessageLevel.Error, "Execution was canceled.");
                throw new ExecutionFailureException("Execution was canceled.");
            }

            var name = statement.Description?.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);
            if (name == null)
                return await this.RunStatementAsync(statement, context);

            var scope = context.ScopeName.Push(name);
            this.EnterScope?.Invoke(this, new ScopeEventArgs(scope));
            try
            {
                return await this.RunStatementAsync(statement, context.Child(context.ExternalContext, scope));
            }
            finally
            {
                this.ExitScope?.Invoke(this, new ScopeEventArgs(scope));
            }
        }
        private async Task<ExecutionStatus> RunStatementAsync(Statement statement, ExecuterContext context)
        {
            switch (statement)
            {
                case ActionStatement action:
                    try
                    {
                        return (await this.host.ExecuteActionAsync(action, context)).Status;
                    }
                    catch (Exception ex)
                    {
                        this.Log(context, MessageLevel.Error, $"{action.ActionName} failed: {ex.Message}");
                        return ExecutionStatus.Error;
                    }

                case AnonymousBlockStatement block:
                    return await this.RunBlockAsync(block.Body, context);

                case SetContextStatement setContext:
                    string value = setContext.ContextValue;
                    object external;
                    try
                    {
                        value = (await this.host.EvaluateExpressionAsync(value, context)).AsString();
                        external = this.host.GetExternalContext(setContext.ContextType, value, context);
                    }
                    catch (Exception ex)
                    {
                        this.Log(context, MessageLevel.Error, $"Could not enter {setContext.ContextType} context {value}: {ex.Message}");
                        return ExecutionStatus.Error;
                    }

                    if (external == SkipToken)
                    {
                        this.Log(context, MessageLevel.Debug, $"Skipping the block for {setContext.ContextType} {value}.");
                        return ExecutionStatus.Normal;
                    }

                    this.Log(context, MessageLevel.Debug, $"Entering {setContext.ContextType} context {value}.");
                    return await this.RunBlockAsync(setContext.Body, context.Child(external, context.ScopeName));

                case PredicateStatement predicate:
                    bool isTrue;
                    try
                    {
                        isTrue = await this.EvaluateAsync(predicate.Predicate, context);
                    }
                    catch (Exception ex)
                    {
                        this.Log(context, MessageLevel.Error, $"Could not evaluate {predicate.Predicate}: {ex.Message}");
                        return ExecutionStatus.Error;
                    }

                    if (isTrue)
                        return await this.RunBlockAsync(predicate.Body, context);

                    this.Log(context, MessageLevel.Debug, $"Skipping the block: {predicate.Predicate} is false.");
                    return ExecutionStatus.Normal;

                case ExecutionDirectiveStatement directive when directive.Directive == ExecutionDirective.Retry:
                    for (int attempt = 1; ; attempt++)
                    {
                        var result = await this.RunBlockAsync(directive.Body, context);
                        if (result < ExecutionStatus.Error || attempt > directive.Value)
                            return result;

                        this.Log(context, MessageLevel.Warning, $"The block failed; retrying ({attempt} of {directive.Value})...");
                    }

                case ExecutionDirectiveStatement directive:
                    if (directive.Value == 0)
                        return await this.RunBlockAsync(directive.Body, context);

                    context.Pending.Add(Task.Run(() => this.RunBlockAsync(directive.Body, context)));
                    return ExecutionStatus.Normal;

                case AwaitStatement _:
                    return await context.AwaitPendingAsync();

                case TryStatement tryStatement:
                    var tried = await this.RunBlockAsync(tryStatement.Body, context);
                    if (tried < ExecutionStatus.Error)
                        return tried;

                    this.Log(context, MessageLevel.Debug, "The try block failed; running its catch block.");
                    return await this.RunBlockAsync(tryStatement.CatchBody, context);

                case ErrorStatement _:
                    this.Force(ExecutionStatus.Error);
                    return ExecutionStatus.Normal;

                case WarnStatement _:
                    this.Force(ExecutionStatus.Warning);
                    return ExecutionStatus.Normal;
            }

            throw new ArgumentException("Unknown statement: " + statement.GetType().Name);
        }
        private async Task<ExecutionStatus> RunBlockAsync(ScopedStatementBlock block, ExecuterContext parent)
        {
            var context = parent.Child(parent.ExternalContext, parent.ScopeName);
            var result = ExecutionStatus.Normal;
            try
            {
                foreach (var statement in block.Statements)
                {
                    var status = await this.RunAsync(statement, context);
                    if (status > result)
                        result = status;
                    if (status >= ExecutionStatus.Error)
                        break;
                }
            }
            finally
            {
                var awaited = await context.AwaitPendingAsync();
                if (awaited > result)
                    result = awaited;
            }

            return result;
        }
        private async Task<bool> EvaluateAsync(Predicate predicate, ExecuterContext context)
        {
            switch (predicate)
            {
                case TruePredicate truePredicate:
                    return (await this.host.EvaluateExpressionAsync(truePredicate.Expression, context)).IsTrue();
                case EqualityPredicate equality:
                    return await this.EqualsAsync(equality.Left, equality.Right, context);
                case InequalityPredicate inequality:
                    return !await this.EqualsAsync(inequality.Left, inequality.Right, context);
                case AndPredicate and:
                    foreach (var p in and.Predicates)
                    {
                        if (!await this.EvaluateAsync(p, context))
                            return false;
                    }
                    return true;
                case OrPredicate or:
                    foreach (var p in or.Predicates)
                    {
                        if (await this.EvaluateAsync(p, context))
                            return true;
                    }
                    return false;
                case NotPredicate not:
                    return !await this.EvaluateAsync(not.Predicate, context);
            }

            throw new ArgumentException("Unknown predicate: " + predicate.GetType().Name);
        }
        private async Task<bool> EqualsAsync(string left, string right, ExecuterContext context)
        {
            var leftValue = (await this.host.EvaluateExpressionAsync(left, context)).AsString() ?? string.Empty;
            var rightValue = (await this.host.EvaluateExpressionAsync(right, context)).AsString() ?? string.Empty;
            return leftValue == rightValue;
        }
        private void Force(ExecutionStatus status)
        {
            int current;
            while ((current = this.forcedStatus) < (int)status && Interlocked.CompareExchange(ref this.forcedStatus, (int)status, current) != current)
            {
            }
        }
        private void Log(ExecuterContext context, MessageLevel level, string message)
        {
            if (level > MessageLevel.Debug || this.VerboseLogging)
                this.MessageLogged?.Invoke(this, new LogEventArgs(context.ScopeName, level, message));
        }

        private sealed class ExecuterContext : IExecuterContext
        {
            private readonly IExecutionHostEnvironment host;
            private readonly ExecuterContext parent;
            private readonly Dictionary<string, IRuntimeVariable> variables = new Dictionary<string, IRuntimeVariable>(OtterScriptSymbolComparer.Instance);

            public ExecuterContext(IExecutionHostEnvironment host, ExecuterContext parent, object externalContext, ScopeIdentifier scopeName, CancellationToken cancellationToken)
            {
                this.host = host;
                this.parent = parent;
                this.ExternalContext = externalContext;
                this.ScopeName = scopeName;
                this.CancellationToken = cancellationToken;
            }

            public object ExternalContext { get; }
            public ScopeIdentifier ScopeName { get; }
            public CancellationToken CancellationToken { get; }
            public List<Task<ExecutionStatus>> Pending { get; } = new List<Task<ExecutionStatus>>();

            public ExecuterContext Child(object externalContext, ScopeIdentifier scopeName) => new ExecuterContext(this.host, this, externalContext, scopeName, this.CancellationToken);

            public IEnumerable<IRuntimeVariable> GetExecutionVariables()
            {
                var seen = new HashSet<string>(OtterScriptSymbolComparer.Instance);
                var result = new List<IRuntimeVariable>();
                for (var context = this; context != null; context = context.parent)
                {
                    lock (context.variables)
                        result.AddRange(context.variables.Values.Where(v => seen.Add(v.Name.Name)));
                }

                return result;
            }
            public IRuntimeVariable TryGetVariable(RuntimeVariableName variableName)
            {
                return this.GetExecutionVariables().FirstOrDefault(v => OtterScriptSymbolComparer.Instance.Equals(v.Name.Name, variableName.Name))
                    ?? this.host.TryGetGlobalVariable(variableName, this);
            }
            public void SetVariable(RuntimeVariableName variableName, RuntimeValue value)
            {
                var owner = this;
                for (var context = this; context != null; context = context.parent)
                {
                    lock (context.variables)
                    {
                        if (context.variables.ContainsKey(variableName.Name))
                        {
                            owner = context;
                            break;
                        }
                    }
                }

                lock (owner.variables)
                    owner.variables[variableName.Name] = new RuntimeVariable(variableName, value);
            }
            public async Task<ExecutionStatus> AwaitPendingAsync()
            {
                var tasks = this.Pending.ToArray();
                this.Pending.Clear();
                var results = await Task.WhenAll(tasks);
                return results.DefaultIfEmpty(ExecutionStatus.Normal).Max();
            }
        }

        private sealed class RuntimeVariable : IRuntimeVariable
        {
            private readonly RuntimeValue value;

            public RuntimeVariable(RuntimeVariableName name, RuntimeValue value)
            {
                this.Name = name;
                this.value = value;
            }

            public RuntimeVariableName Name { get; }

            public RuntimeValue GetValue() => this.value;
        }
    }
}
