/*
 * Renders a short text that may contain variable and function references, as plain text or as
 * HTML. Each write tries to parse the stored text into literal, variable, function and array
 * values and walks them recursively. When parsing throws, it falls back to the raw text. HTML
 * output encodes literals and names, and wraps variable names and the delimiters of functions and
 * arrays in spans with class "variable".
 */
using System;
using System.IO;
using System.Net;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Documentation
{
    public sealed class StandardTextShim : IRichDescriptionNode
    {
        public StandardTextShim(string text)
        {
            // A null text becomes empty, and longer text is cut to its first 80 characters, so
            // parsing only ever sees the truncated text.
            var textVal = text ?? string.Empty;
            if (textVal.Length > 80)
                textVal = textVal.Substring(0, 80);

            this.Text = textVal;
        }

        public string Text { get; }

        public void WritePlainText(TextWriter writer)
        {
            this.WriteInnerPlainText(writer);
        }
        public void WriteHtml(TextWriter writer)
        {
            this.WriteInnerHtml(writer);
        }

        /// <summary>
        /// Throws ArgumentNullException for a null writer before parsing.
        /// </summary>
        private void WriteInnerPlainText(TextWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            var processed = this.TryParseText();
            if (processed != null)
            {
                foreach (var value in processed.Values)
                    this.WritePlainText(value, writer);
            }
            else
            {
                writer.Write(this.Text);
            }
        }
        private void WriteInnerHtml(TextWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            var processed = this.TryParseText();
            if (processed != null)
            {
                foreach (var value in processed.Values)
                    this.WriteHtml(value, writer);
            }
            else
            {
                // Text that cannot be parsed is still HTML-encoded as a whole.
                WebUtility.HtmlEncode(this.Text, writer);
            }
        }
        /// <summary>
        /// Any parse exception yields null, which both writers treat as plain text.
        /// </summary>
        private ProcessedString TryParseText()
        {
            try
            {
                return ProcessedString.Parse(this.Text);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Writes one value according to its type. Literals are written as they are, variables by
        /// name, functions as name(arg, arg) and arrays as @(item, item), recursing into arguments
        /// and items. A value of any other type writes nothing.
        /// </summary>
        private void WritePlainText(TextValueBase value, TextWriter writer)
        {
            {
                var literal = value as LiteralTextValue;
                if (literal != null)
                {
                    writer.Write(literal.Text);
                    return;
                }
            }

            {
                var variable = value as VariableTextValue;
                if (variable != null)
                {
                    writer.Write(variable.VariableName.ToString());
                    return;
                }
            }

            {
                var function = value as FunctionTextValue;
                if (function != null)
                {
                    writer.Write(function.FunctionName.ToString());
                    writer.Write('(');
                    // first suppresses the separator before the first argument, so two arguments
                    // give "a, b" and no arguments give "()".
                    bool first = true;
                    foreach (var argument in function.Arguments)
                    {
                        if (!first)
                            writer.Write(", ");
                        else
                            first = false;

                        this.WritePlainText(argument, writer);
                    }
                    writer.Write(')');
                    return;
                }
            }

            {
                var array = value as ArrayTextValue;
                if (array != null)
                {
                    writer.Write("@(");
                    bool first = true;
                    foreach (var item in array.Items)
                    {
                        if (!first)
                            writer.Write(", ");
                        else
                            first = false;

                        this.WritePlainText(item, writer);
                    }
                    writer.Write(')');
                    return;
                }
            }
        }
        /// <summary>
        /// Follows the same walk as the plain-text writer, but literals and names are HTML-encoded.
        /// The name and its opening delimiter, and separately the closing ')', each sit in a span
        /// with class "variable", while separators and arguments stay outside. For example, f with
        /// the literal argument x gives "f(" in one span, x outside, and ")" in a second span.
        /// </summary>
        private void WriteHtml(TextValueBase value, TextWriter writer)
        {
            {
                var literal = value as LiteralTextValue;
                if (literal != null)
                {
                    writer.Write(WebUtility.HtmlEncode(literal.Text));
                    return;
                }
            }

            {
                var variable = value as VariableTextValue;
                if (variable != null)
                {
                    writer.Write("<span class=\"variable\">");
                    writer.Write(WebUtility.HtmlEncode(variable.VariableName.ToString()));
                    writer.Write("</span>");
                    return;
                }
            }

            {
                var function = value as FunctionTextValue;
                if (function != null)
                {
                    writer.Write("<span class=\"variable\">");
                    writer.Write(WebUtility.HtmlEncode(function.FunctionName.ToString()));
                    writer.Write('(');
                    writer.Write("</span>");
                    bool first = true;
                    foreach (var argument in function.Arguments)
                    {
                        if (!first)
                            writer.Write(", ");
                        else
                            first = false;

                        this.WriteHtml(argument, writer);
                    }
                    writer.Write("<span class=\"variable\">");
                    writer.Write(')');
                    writer.Write("</span>");
                    return;
                }
            }

            {
                var array = value as ArrayTextValue;
                if (array != null)
                {
                    writer.Write("<span class=\"variable\">");
                    writer.Write("@(");
                    writer.Write("</span>");
                    bool first = true;
                    foreach (var item in array.Items)
                    {
                        if (!first)
                            writer.Write(", ");
                        else
                            first = false;

                        this.WriteHtml(item, writer);
                    }
                    writer.Write("<span class=\"variable\">");
                    writer.Write(')');
                    writer.Write("</span>");
                    return;
                }
            }
        }
    }
}
