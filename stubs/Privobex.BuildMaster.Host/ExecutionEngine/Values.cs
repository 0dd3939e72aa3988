// Stand-in for the server's plan-script values, variable text and legacy expressions (Privobex.ExecutionEngine, .Variables).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.ExecutionEngine
{
    public enum RuntimeValueType
    {
        Scalar,
        Vector
    }

    public sealed class OtterScriptSymbolComparer : IEqualityComparer<string>
    {
        public static readonly OtterScriptSymbolComparer Instance = new OtterScriptSymbolComparer();

        private OtterScriptSymbolComparer()
        {
        }

        public bool Equals(string x, string y) => string.Equals(x, y, StringComparison.OrdinalIgnoreCase);
        public int GetHashCode(string obj) => StringComparer.OrdinalIgnoreCase.GetHashCode(obj ?? string.Empty);
    }

    public sealed class RuntimeVariableName
    {
        public RuntimeVariableName(string name, RuntimeValueType type)
        {
            this.Name = name ?? throw new ArgumentNullException(nameof(name));
            this.Type = type;
        }

        public string Name { get; }
        public RuntimeValueType Type { get; }
        internal bool IsSimple => this.Name.Length > 0 && Variables.ProcessedString.SimpleNameEnd(this.Name, 0) == this.Name.Length;

        public override string ToString() => (this.Type == RuntimeValueType.Scalar ? "$" : "@") + (this.IsSimple ? this.Name : "{" + this.Name + "}");
    }

    public struct RuntimeValue
    {
        private readonly string value;
        private readonly RuntimeValue[] items;

        public RuntimeValue(string value)
        {
            this.value = value;
            this.items = null;
        }
        public RuntimeValue(IEnumerable<RuntimeValue> items)
        {
            this.value = null;
            this.items = items.ToArray();
        }

        public static implicit operator RuntimeValue(string value) => new RuntimeValue(value);

        public string AsString() => this.items == null ? this.value : string.Join(", ", this.items.Select(i => i.AsString()));
        public IEnumerable<RuntimeValue> AsEnumerable() => this.items ?? (this.value == null ? new RuntimeValue[0] : new[] { this });
        public override string ToString() => this.AsString() ?? string.Empty;

        internal bool IsTrue()
        {
            if (this.items != null)
                return this.items.Length > 0;

            return !string.IsNullOrEmpty(this.value) && this.value != "0" && !string.Equals(this.value, "false", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Privobex.ExecutionEngine.Variables
{
    public interface IVariableEvaluationContext
    {
        RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName);
        RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments);
    }

    public interface IRuntimeVariable
    {
        RuntimeVariableName Name { get; }
        RuntimeValue GetValue();
    }

    public abstract class TextValueBase
    {
        internal TextValueBase()
        {
        }

        internal abstract RuntimeValue Evaluate(IVariableEvaluationContext context);
        internal abstract void Write(StringBuilder text, bool inArguments, bool braces);
    }

    public sealed class LiteralTextValue : TextValueBase
    {
        public LiteralTextValue(string text) => this.Text = text ?? string.Empty;

        public string Text { get; }

        internal override RuntimeValue Evaluate(IVariableEvaluationContext context) => this.Text;
        internal override void Write(StringBuilder text, bool inArguments, bool braces)
        {
            for (int i = 0; i < this.Text.Length; i++)
            {
                char c = this.Text[i];
                if (c == '`' || c == '$' || (c == '@' && (i + 1 == this.Text.Length || this.Text[i + 1] == '('))
                    || (inArguments && (c == ',' || c == '(' || c == ')' || (i == 0 && char.IsWhiteSpace(c)))))
                    text.Append('`');
                text.Append(c);
            }
        }
    }

    public sealed class VariableTextValue : TextValueBase
    {
        public VariableTextValue(RuntimeVariableName variableName) => this.VariableName = variableName;

        public RuntimeVariableName VariableName { get; }

        internal override RuntimeValue Evaluate(IVariableEvaluationContext context)
        {
            return context.TryGetVariableValue(this.VariableName) ?? throw new ExecutionFailureException($"Could not resolve variable {this.VariableName}.");
        }
        internal override void Write(StringBuilder text, bool inArguments, bool braces)
        {
            var name = this.VariableName;
            text.Append(braces && name.IsSimple ? "${" + name.Name + "}" : name.ToString());
        }
    }

    public sealed class FunctionTextValue : TextValueBase
    {
        public FunctionTextValue(RuntimeVariableName functionName, IEnumerable<TextValueBase> arguments)
        {
            this.FunctionName = functionName;
            this.Arguments = arguments.ToList().AsReadOnly();
        }

        public RuntimeVariableName FunctionName { get; }
        public IReadOnlyList<TextValueBase> Arguments { get; }

        internal override RuntimeValue Evaluate(IVariableEvaluationContext context)
        {
            var arguments = this.Arguments.Select(a => a.Evaluate(context)).ToList();
            return context.TryEvaluateFunction(this.FunctionName, arguments) ?? throw new ExecutionFailureException($"Could not resolve function {this.FunctionName}.");
        }
        internal override void Write(StringBuilder text, bool inArguments, bool braces)
        {
            var args = "(" + ProcessedString.WriteList(this.Arguments) + ")";
            text.Append(this.FunctionName.IsSimple ? "$" + this.FunctionName.Name + args : "${" + this.FunctionName.Name + args + "}");
        }
    }

    public sealed class ArrayTextValue : TextValueBase
    {
        public ArrayTextValue(IEnumerable<TextValueBase> items) => this.Items = items.ToList().AsReadOnly();

        public IReadOnlyList<TextValueBase> Items { get; }

        internal override RuntimeValue Evaluate(IVariableEvaluationContext context) => new RuntimeValue(this.Items.Select(i => i.Evaluate(context)));
        internal override void Write(StringBuilder text, bool inArguments, bool braces) => text.Append("@(" + ProcessedString.WriteList(this.Items) + ")");
    }

    internal sealed class ConcatenatedTextValue : TextValueBase
    {
        public ConcatenatedTextValue(IReadOnlyList<TextValueBase> values) => this.Values = values;

        public IReadOnlyList<TextValueBase> Values { get; }

        internal override RuntimeValue Evaluate(IVariableEvaluationContext context) => string.Concat(this.Values.Select(v => v.Evaluate(context).AsString()));
        internal override void Write(StringBuilder text, bool inArguments, bool braces) => text.Append(ProcessedString.Write(this.Values, true));
    }

    public sealed class ProcessedString
    {
        public ProcessedString(IEnumerable<TextValueBase> values) => this.Values = values.ToList().AsReadOnly();
        public ProcessedString(params TextValueBase[] values) : this((IEnumerable<TextValueBase>)values)
        {
        }

        public IReadOnlyList<TextValueBase> Values { get; }

        public static ProcessedString Parse(string text)
        {
            int i = 0;
            return new ProcessedString(ParseValues(text ?? string.Empty, ref i, false));
        }
        public static ProcessedString Load(TextReader reader) => Parse(reader.ReadToEnd());

        public RuntimeValue Evaluate(IVariableEvaluationContext context)
        {
            if (this.Values.Count == 1)
                return this.Values[0].Evaluate(context);

            return string.Concat(this.Values.Select(v => v.Evaluate(context).AsString()));
        }
        public override string ToString() => Write(this.Values, false);

        internal static bool IsNameChar(char c) => char.IsLetterOrDigit(c) || c == '_';
        internal static int SimpleNameEnd(string s, int start)
        {
            if (start >= s.Length || !(char.IsLetter(s[start]) || s[start] == '_'))
                return start;

            int end = start;
            while (end < s.Length && IsNameChar(s[end]))
                end++;
            return end;
        }

        internal static string Write(IReadOnlyList<TextValueBase> values, bool inArguments)
        {
            var text = new StringBuilder();
            for (int i = 0; i < values.Count; i++)
            {
                var next = i + 1 < values.Count ? (values[i + 1] as LiteralTextValue)?.Text : null;
                values[i].Write(text, inArguments, !string.IsNullOrEmpty(next) && (IsNameChar(next[0]) || next[0] == '('));
            }

            return text.ToString();
        }
        internal static string WriteList(IEnumerable<TextValueBase> items) => string.Join(", ", items.Select(a => Write(new[] { a }, true)));

        private static List<TextValueBase> ParseValues(string s, ref int i, bool inArguments)
        {
            var values = new List<TextValueBase>();
            var literal = new StringBuilder();
            int depth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (c == '`' && i + 1 < s.Length)
                {
                    literal.Append(s[i + 1]);
                    i += 2;
                    continue;
                }

                if (inArguments && depth == 0 && (c == ',' || c == ')'))
                    break;

                int start = i;
                TextValueBase value = null;
                if (c == '$')
                {
                    value = ParseVariable(s, ref i);
                }
                else if (c == '@' && i + 1 < s.Length && s[i + 1] == '(')
                {
                    i += 2;
                    var items = ParseArguments(s, ref i);
                    value = items != null ? new ArrayTextValue(items) : null;
                }

                if (value != null)
                {
                    if (literal.Length > 0)
                        values.Add(new LiteralTextValue(literal.ToString()));
                    literal.Clear();
                    values.Add(value);
                    continue;
                }

                i = start + 1;
                if (inArguments && c == '(')
                    depth++;
                else if (inArguments && c == ')')
                    depth--;
                literal.Append(c);
            }

            if (literal.Length > 0)
                values.Add(new LiteralTextValue(literal.ToString()));

            return values;
        }
        private static TextValueBase ParseVariable(string s, ref int i)
        {
            string name;
            if (i + 1 < s.Length && s[i + 1] == '{')
            {
                int end = s.IndexOfAny(new[] { '}', '(' }, i + 2);
                if (end < 0)
                    return null;

                name = s.Substring(i + 2, end - i - 2);
                i = end + 1;
                if (s[end] == '}')
                    return new VariableTextValue(new RuntimeVariableName(name, RuntimeValueType.Scalar));

                var args = ParseArguments(s, ref i);
                if (args == null || i >= s.Length || s[i] != '}')
                    return null;

                i++;
                return new FunctionTextValue(new RuntimeVariableName(name, RuntimeValueType.Scalar), args);
            }

            int j = SimpleNameEnd(s, i + 1);
            if (j == i + 1)
                return null;

            name = s.Substring(i + 1, j - i - 1);
            i = j;
            if (j < s.Length && s[j] == '(')
            {
                i++;
                var args = ParseArguments(s, ref i);
                return args == null ? null : new FunctionTextValue(new RuntimeVariableName(name, RuntimeValueType.Scalar), args);
            }

            return new VariableTextValue(new RuntimeVariableName(name, RuntimeValueType.Scalar));
        }
        private static List<TextValueBase> ParseArguments(string s, ref int i)
        {
            var args = new List<TextValueBase>();
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                    i++;
                if (args.Count == 0 && i < s.Length && s[i] == ')')
                {
                    i++;
                    return args;
                }

                var parts = ParseValues(s, ref i, true);
                args.Add(parts.Count == 1 ? parts[0] : parts.Count == 0 ? new LiteralTextValue(string.Empty) : new ConcatenatedTextValue(parts));
                if (i >= s.Length)
                    return null;
                if (s[i++] == ')')
                    return args;
            }
        }
    }

    [Flags]
    public enum VariableSupportCodes
    {
        None = 0,
        PercentSigns = 1,
        DollarSigns = 2,
        All = PercentSigns | DollarSigns
    }

    public abstract class VariableExpression
    {
        internal VariableExpression()
        {
        }
    }

    public sealed class TextExpression : VariableExpression
    {
        public TextExpression(string text) => this.Text = text;

        public string Text { get; }
    }

    public sealed class VariableOrFunctionExpression : VariableExpression
    {
        public VariableOrFunctionExpression(string name) => this.VariableOrFunctionName = name;

        public string VariableOrFunctionName { get; }
    }

    public sealed class LegacyVariableOrFunctionExpression : VariableExpression
    {
        public LegacyVariableOrFunctionExpression(string name) => this.VariableOrFunctionName = name;

        public string VariableOrFunctionName { get; }
    }

    public sealed class FunctionExpression : VariableExpression
    {
        public FunctionExpression(string name, IEnumerable<VariableExpression> arguments)
        {
            this.FunctionName = name;
            this.Arguments = arguments.ToList().AsReadOnly();
        }

        public string FunctionName { get; }
        public IReadOnlyList<VariableExpression> Arguments { get; }
    }

    public sealed class VariableExpressionTree
    {
        private VariableExpressionTree(List<VariableExpression> rootExpressions) => this.RootExpressions = rootExpressions.AsReadOnly();

        public IReadOnlyList<VariableExpression> RootExpressions { get; }

        public static VariableExpressionTree Parse(string text, VariableSupportCodes support)
        {
            int i = 0;
            return new VariableExpressionTree(Parse(text ?? string.Empty, ref i, support, false));
        }

        private static List<VariableExpression> Parse(string s, ref int i, VariableSupportCodes support, bool inArguments)
        {
            var expressions = new List<VariableExpression>();
            var literal = new StringBuilder();
            int depth = 0;
            while (i < s.Length)
            {
                char c = s[i];
                if (inArguments && depth == 0 && (c == ',' || c == ')'))
                    break;

                int start = i;
                VariableExpression expression = null;
                if (c == '$' && support.HasFlag(VariableSupportCodes.DollarSigns) && i + 1 < s.Length && s[i + 1] == '{')
                {
                    expression = ParseDollar(s, ref i, support);
                }
                else if (c == '$' && support.HasFlag(VariableSupportCodes.DollarSigns))
                {
                    int end = ProcessedString.SimpleNameEnd(s, i + 1);
                    if (end > i + 1)
                    {
                        expression = new VariableOrFunctionExpression(s.Substring(i + 1, end - i - 1));
                        i = end;
                    }
                }
                else if (c == '%' && support.HasFlag(VariableSupportCodes.PercentSigns))
                {
                    int end = i + 1;
                    while (end < s.Length && ProcessedString.IsNameChar(s[end]))
                        end++;
                    if (end > i + 1 && end < s.Length && s[end] == '%')
                    {
                        expression = new LegacyVariableOrFunctionExpression(s.Substring(i + 1, end - i - 1));
                        i = end + 1;
                    }
                }

                if (expression != null)
                {
                    if (literal.Length > 0)
                        expressions.Add(new TextExpression(literal.ToString()));
                    literal.Clear();
                    expressions.Add(expression);
                    continue;
                }

                i = start + 1;
                if (inArguments && c == '(')
                    depth++;
                else if (inArguments && c == ')')
                    depth--;
                literal.Append(c);
            }

            if (literal.Length > 0)
                expressions.Add(new TextExpression(literal.ToString()));

            return expressions;
        }
        private static VariableExpression ParseDollar(string s, ref int i, VariableSupportCodes support)
        {
            int end = s.IndexOfAny(new[] { '}', '(' }, i + 2);
            if (end < 0)
                return null;

            var name = s.Substring(i + 2, end - i - 2);
            i = end + 1;
            if (s[end] == '}')
                return new VariableOrFunctionExpression(name);

            var args = new List<VariableExpression>();
            while (true)
            {
                while (i < s.Length && char.IsWhiteSpace(s[i]))
                    i++;
                if (args.Count == 0 && i < s.Length && s[i] == ')')
                {
                    i++;
                    break;
                }

                int start = i;
                var parts = Parse(s, ref i, support, true);
                if (parts.Count == 1 && parts[0] is TextExpression text)
                    args.Add(new TextExpression(text.Text.TrimEnd()));
                else
                    args.Add(parts.Count == 1 ? parts[0] : new TextExpression(s.Substring(start, i - start).TrimEnd()));

                if (i >= s.Length)
                    return null;
                if (s[i++] == ')')
                    break;
            }

            if (i >= s.Length || s[i] != '}')
                return null;

            i++;
            return new FunctionExpression(name, args);
        }
    }
}
