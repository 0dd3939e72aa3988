// Stand-in for the server's plan-script statements, predicates and script writer (Privobex.ExecutionEngine).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine
{
    public sealed class ScriptWriter
    {
        private readonly TextWriter writer;
        private int indent;

        public ScriptWriter(TextWriter writer) => this.writer = writer ?? throw new ArgumentNullException(nameof(writer));

        internal static string Quote(string value)
        {
            value = value ?? string.Empty;
            if (value.Length > 0 && "\"`#!(){}=&|,;".IndexOf(value[0]) < 0 && value.IndexOfAny(new[] { '"', '`' }) < 0 && ScriptReader.ReadBare(value, 0) == value.Length)
                return value;

            return "\"" + value.Replace("`", "``").Replace("\"", "`\"") + "\"";
        }

        internal void WriteLine(string line)
        {
            this.writer.Write(new string(' ', this.indent * 4));
            this.writer.WriteLine(line);
        }
        internal void WriteBlock(string header, ScopedStatementBlock block)
        {
            if (header != null)
                this.WriteLine(header);
            this.WriteLine("{");
            this.indent++;
            block.Write(this);
            this.indent--;
            this.WriteLine("}");
        }
        internal void WriteArguments(IEnumerable<string> arguments)
        {
            var list = arguments.ToList();
            this.WriteLine("(");
            this.indent++;
            for (int i = 0; i < list.Count; i++)
                this.WriteLine(list[i] + (i < list.Count - 1 ? "," : string.Empty));
            this.indent--;
            this.WriteLine(");");
        }
    }

    public sealed class ScopedStatementBlock
    {
        public ScopedStatementBlock(IEnumerable<Statement> statements) => this.Statements = statements.ToList().AsReadOnly();
        public ScopedStatementBlock(params Statement[] statements) : this((IEnumerable<Statement>)statements)
        {
        }

        public IReadOnlyList<Statement> Statements { get; }

        public void Write(ScriptWriter writer)
        {
            foreach (var statement in this.Statements)
                statement.Write(writer);
        }
    }

    public abstract class Statement
    {
        internal Statement()
        {
        }

        public string Description { get; set; }

        public void Write(ScriptWriter writer)
        {
            if (!string.IsNullOrEmpty(this.Description))
            {
                foreach (var line in this.Description.Split('\n'))
                    writer.WriteLine(line.TrimEnd('\r').Length > 0 ? "# " + line.TrimEnd('\r') : "#");
            }

            this.WriteStatement(writer);
        }

        internal abstract void WriteStatement(ScriptWriter writer);
    }

    public sealed class QualifiedName
    {
        public QualifiedName(string name) => this.Name = name;

        public string Name { get; }

        public override string ToString() => this.Name;
    }

    public sealed class ActionStatement : Statement
    {
        public ActionStatement(string actionName, IEnumerable<KeyValuePair<string, string>> arguments, IEnumerable<string> positionalArguments = null)
        {
            this.ActionName = new QualifiedName(actionName);
            var args = new Dictionary<string, string>(OtterScriptSymbolComparer.Instance);
            foreach (var arg in arguments ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                if (arg.Value != null)
                    args[arg.Key] = arg.Value;
            }

            this.Arguments = args;
            this.PositionalArguments = (positionalArguments ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
        }

        public QualifiedName ActionName { get; }
        public IReadOnlyDictionary<string, string> Arguments { get; }
        public IReadOnlyList<string> PositionalArguments { get; }

        internal override void WriteStatement(ScriptWriter writer)
        {
            var head = this.ActionName.Name + string.Concat(this.PositionalArguments.Select(a => " " + ScriptWriter.Quote(a)));
            if (this.Arguments.Count == 0)
            {
                writer.WriteLine(head + ";");
            }
            else
            {
                writer.WriteLine(head);
                writer.WriteArguments(this.Arguments.Select(a => a.Key + ": " + ScriptWriter.Quote(a.Value)));
            }
        }
    }

    public sealed class AnonymousBlockStatement : Statement
    {
        public AnonymousBlockStatement(ScopedStatementBlock body) => this.Body = body;

        public ScopedStatementBlock Body { get; }

        internal override void WriteStatement(ScriptWriter writer) => writer.WriteBlock(null, this.Body);
    }

    public sealed class SetContextStatement : Statement
    {
        public SetContextStatement(string contextType, string contextValue, ScopedStatementBlock body)
        {
            this.ContextType = contextType;
            this.ContextValue = contextValue;
            this.Body = body;
        }

        public string ContextType { get; }
        public string ContextValue { get; }
        public ScopedStatementBlock Body { get; }

        internal override void WriteStatement(ScriptWriter writer) => writer.WriteBlock("for " + this.ContextType + " " + ScriptWriter.Quote(this.ContextValue), this.Body);
    }

    public sealed class PredicateStatement : Statement
    {
        public PredicateStatement(Predicate predicate, ScopedStatementBlock body)
        {
            this.Predicate = predicate;
            this.Body = body;
        }

        public Predicate Predicate { get; }
        public ScopedStatementBlock Body { get; }

        internal override void WriteStatement(ScriptWriter writer) => writer.WriteBlock("if " + this.Predicate, this.Body);
    }

    public enum ExecutionDirective
    {
        Retry,
        Async
    }

    public sealed class ExecutionDirectiveStatement : Statement
    {
        public ExecutionDirectiveStatement(ExecutionDirective directive, ScopedStatementBlock body, int value)
        {
            this.Directive = directive;
            this.Body = body;
            this.Value = value;
        }
        public ExecutionDirectiveStatement(ScopedStatementBlock body, bool async)
            : this(ExecutionDirective.Async, body, async ? 1 : 0)
        {
        }

        public ExecutionDirective Directive { get; }
        public ScopedStatementBlock Body { get; }
        public int Value { get; }

        internal override void WriteStatement(ScriptWriter writer)
        {
            if (this.Directive == ExecutionDirective.Retry)
                writer.WriteBlock("with retry = " + this.Value, this.Body);
            else
                writer.WriteBlock(this.Value != 0 ? "with async" : "with async = false", this.Body);
        }
    }

    public sealed class AwaitStatement : Statement
    {
        internal override void WriteStatement(ScriptWriter writer) => writer.WriteLine("await;");
    }

    public sealed class TryStatement : Statement
    {
        public TryStatement(ScopedStatementBlock body, ScopedStatementBlock catchBody)
        {
            this.Body = body;
            this.CatchBody = catchBody;
        }

        public ScopedStatementBlock Body { get; }
        public ScopedStatementBlock CatchBody { get; }

        internal override void WriteStatement(ScriptWriter writer)
        {
            writer.WriteBlock("try", this.Body);
            writer.WriteBlock("catch", this.CatchBody);
        }
    }

    public sealed class ErrorStatement : Statement
    {
        internal override void WriteStatement(ScriptWriter writer) => writer.WriteLine("error;");
    }

    public sealed class WarnStatement : Statement
    {
        internal override void WriteStatement(ScriptWriter writer) => writer.WriteLine("warn;");
    }

    public abstract class Predicate
    {
        internal Predicate()
        {
        }

        internal static string Group(Predicate predicate) => "(" + predicate + ")";
    }

    public sealed class TruePredicate : Predicate
    {
        public TruePredicate(string expression) => this.Expression = expression;

        public string Expression { get; }

        public override string ToString() => ScriptWriter.Quote(this.Expression);
    }

    public sealed class EqualityPredicate : Predicate
    {
        public EqualityPredicate(string left, string right)
        {
            this.Left = left;
            this.Right = right;
        }

        public string Left { get; }
        public string Right { get; }

        public override string ToString() => ScriptWriter.Quote(this.Left) + " == " + ScriptWriter.Quote(this.Right);
    }

    public sealed class InequalityPredicate : Predicate
    {
        public InequalityPredicate(string left, string right)
        {
            this.Left = left;
            this.Right = right;
        }

        public string Left { get; }
        public string Right { get; }

        public override string ToString() => ScriptWriter.Quote(this.Left) + " != " + ScriptWriter.Quote(this.Right);
    }

    public sealed class AndPredicate : Predicate
    {
        public AndPredicate(IEnumerable<Predicate> predicates) => this.Predicates = predicates.ToList().AsReadOnly();

        public IReadOnlyList<Predicate> Predicates { get; }

        public override string ToString() => this.Predicates.Count == 0 ? "true" : string.Join(" && ", this.Predicates.Select(Group));
    }

    public sealed class OrPredicate : Predicate
    {
        public OrPredicate(IEnumerable<Predicate> predicates) => this.Predicates = predicates.ToList().AsReadOnly();

        public IReadOnlyList<Predicate> Predicates { get; }

        public override string ToString() => this.Predicates.Count == 0 ? "false" : string.Join(" || ", this.Predicates.Select(Group));
    }

    public sealed class NotPredicate : Predicate
    {
        public NotPredicate(Predicate predicate) => this.Predicate = predicate;

        public Predicate Predicate { get; }

        public override string ToString() => "!" + Group(this.Predicate);
    }
}
