// Stand-in for the server's plan-script compiler, which reads script text back into statements (Privobex.ExecutionEngine.Parser).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.ExecutionEngine.Parser
{
    public static class Compiler
    {
        public static CompiledScript Compile(Stream stream)
        {
            using (var reader = new StreamReader(stream))
                return new CompiledScript(new ScriptReader(reader.ReadToEnd()).ReadScript());
        }
    }

    public sealed class CompiledScript
    {
        public CompiledScript(ScopedStatementBlock script) => this.Script = script;

        public ScopedStatementBlock Script { get; }
    }
}

namespace Privobex.ExecutionEngine.Parser.Processor
{
    public sealed class ScriptReader
    {
        private readonly string text;
        private int pos;

        public ScriptReader(string text) => this.text = text ?? string.Empty;

        public ScopedStatementBlock ReadScript()
        {
            var script = this.ReadStatements();
            if (this.pos < this.text.Length)
                throw this.Error("unexpected '}'");

            return script;
        }

        internal static int ReadBare(string s, int start)
        {
            int depth = 0;
            int i = start;
            for (; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '(' || c == '{')
                {
                    depth++;
                }
                else if (c == ')' || c == '}')
                {
                    if (depth == 0)
                        break;
                    depth--;
                }
                else if (depth == 0 && (char.IsWhiteSpace(c) || c == ',' || c == ';' || c == '"'))
                {
                    break;
                }
            }

            return depth == 0 ? i : -1;
        }

        private ScopedStatementBlock ReadStatements()
        {
            var statements = new List<Statement>();
            while (true)
            {
                var description = this.SkipSpaceAndComments();
                if (this.pos >= this.text.Length || this.text[this.pos] == '}')
                    return new ScopedStatementBlock(statements);

                var statement = this.ReadStatement();
                statement.Description = description;
                statements.Add(statement);
            }
        }
        private Statement ReadStatement()
        {
            if (this.TryRead('{'))
            {
                this.pos--;
                return new AnonymousBlockStatement(this.ReadBlock());
            }

            var word = this.ReadWord();
            switch (word.ToLowerInvariant())
            {
                case "for":
                    var contextType = this.ReadWord();
                    var contextValue = this.ReadValue();
                    return new SetContextStatement(contextType, contextValue, this.ReadBlock());
                case "if":
                    var predicate = this.ReadOr();
                    return new PredicateStatement(predicate, this.ReadBlock());
                case "with":
                    var directive = this.ReadWord();
                    var value = this.TryRead('=') ? this.ReadValue() : null;
                    var body = this.ReadBlock();
                    if (string.Equals(directive, "retry", StringComparison.OrdinalIgnoreCase))
                        return new ExecutionDirectiveStatement(ExecutionDirective.Retry, body, int.Parse(value ?? throw this.Error("retry needs a count")));
                    if (string.Equals(directive, "async", StringComparison.OrdinalIgnoreCase))
                        return new ExecutionDirectiveStatement(body, value == null || bool.Parse(value));
                    throw this.Error("unknown directive " + directive);
                case "try":
                    var tryBody = this.ReadBlock();
                    if (!string.Equals(this.ReadWord(), "catch", StringComparison.OrdinalIgnoreCase))
                        throw this.Error("expected catch");
                    return new TryStatement(tryBody, this.ReadBlock());
                case "await":
                    this.Expect(';');
                    return new AwaitStatement();
                case "error":
                    this.Expect(';');
                    return new ErrorStatement();
                case "warn":
                    this.Expect(';');
                    return new WarnStatement();
            }

            var positional = new List<string>();
            var named = new List<KeyValuePair<string, string>>();
            while (!this.TryRead(';'))
            {
                if (!this.TryRead('('))
                {
                    positional.Add(this.ReadValue());
                    continue;
                }

                while (!this.TryRead(')'))
                {
                    int colon = this.text.IndexOf(':', this.pos);
                    if (colon < 0)
                        throw this.Error("expected an argument name");

                    var name = this.text.Substring(this.pos, colon - this.pos).Trim();
                    this.pos = colon + 1;
                    named.Add(new KeyValuePair<string, string>(name, this.ReadValue()));
                    this.TryRead(',');
                }

                this.Expect(';');
                break;
            }

            return new ActionStatement(word, named, positional);
        }
        private ScopedStatementBlock ReadBlock()
        {
            this.Expect('{');
            var block = this.ReadStatements();
            this.Expect('}');
            return block;
        }
        private Predicate ReadOr()
        {
            var list = new List<Predicate> { this.ReadAnd() };
            while (this.TryRead("||"))
                list.Add(this.ReadAnd());

            return list.Count == 1 ? list[0] : new OrPredicate(list);
        }
        private Predicate ReadAnd()
        {
            var list = new List<Predicate> { this.ReadUnary() };
            while (this.TryRead("&&"))
                list.Add(this.ReadUnary());

            return list.Count == 1 ? list[0] : new AndPredicate(list);
        }
        private Predicate ReadUnary()
        {
            if (this.TryRead("!"))
                return new NotPredicate(this.ReadUnary());

            if (this.TryRead('('))
            {
                var inner = this.ReadOr();
                this.Expect(')');
                return inner;
            }

            var left = this.ReadValue();
            if (this.TryRead("=="))
                return new EqualityPredicate(left, this.ReadValue());
            if (this.TryRead("!="))
                return new InequalityPredicate(left, this.ReadValue());

            return new TruePredicate(left);
        }
        private string ReadWord()
        {
            this.SkipSpace();
            int start = this.pos;
            while (this.pos < this.text.Length && (char.IsLetterOrDigit(this.text[this.pos]) || "-_:.".IndexOf(this.text[this.pos]) >= 0))
                this.pos++;

            if (this.pos == start)
                throw this.Error("expected a name");

            return this.text.Substring(start, this.pos - start);
        }
        private string ReadValue()
        {
            this.SkipSpace();
            if (this.TryRead('"'))
            {
                var value = new StringBuilder();
                while (true)
                {
                    if (this.pos >= this.text.Length)
                        throw this.Error("unterminated string");

                    char c = this.text[this.pos++];
                    if (c == '"')
                        return value.ToString();
                    if (c == '`' && this.pos < this.text.Length)
                        c = this.text[this.pos++];
                    value.Append(c);
                }
            }

            int end = ReadBare(this.text, this.pos);
            if (end <= this.pos)
                throw this.Error("expected a value");

            var bare = this.text.Substring(this.pos, end - this.pos);
            this.pos = end;
            return bare;
        }
        private string SkipSpaceAndComments()
        {
            List<string> comments = null;
            while (true)
            {
                this.SkipSpace();
                if (this.pos >= this.text.Length || this.text[this.pos] != '#')
                    return comments == null ? null : string.Join(Environment.NewLine, comments);

                int end = this.text.IndexOf('\n', this.pos);
                if (end < 0)
                    end = this.text.Length;

                var line = this.text.Substring(this.pos + 1, end - this.pos - 1).TrimEnd('\r');
                (comments = comments ?? new List<string>()).Add(line.StartsWith(" ") ? line.Substring(1) : line);
                this.pos = end;
            }
        }
        private void SkipSpace()
        {
            while (this.pos < this.text.Length && char.IsWhiteSpace(this.text[this.pos]))
                this.pos++;
        }
        private bool TryRead(char c) => this.TryRead(c.ToString());
        private bool TryRead(string token)
        {
            this.SkipSpace();
            if (string.CompareOrdinal(this.text, this.pos, token, 0, token.Length) != 0)
                return false;

            this.pos += token.Length;
            return true;
        }
        private void Expect(char c)
        {
            if (!this.TryRead(c))
                throw this.Error($"expected '{c}'");
        }
        private Exception Error(string message)
        {
            int line = 1;
            for (int i = 0; i < this.pos && i < this.text.Length; i++)
            {
                if (this.text[i] == '\n')
                    line++;
            }

            return new FormatException($"Plan script, line {line}: {message}.");
        }
    }
}
