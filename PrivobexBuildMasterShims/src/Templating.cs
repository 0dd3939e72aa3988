/*
 * Evaluates template text by parsing it as a processed string and resolving its variables from a
 * caller-supplied dictionary. The stream and string overloads feed the same steps: the stream is
 * wrapped in a StreamReader, and null string input is treated as empty. Function calls in the
 * template never resolve, because the private Context answers them with null. A null evaluation
 * result comes back as an empty string, so callers always get a non-null string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;

namespace Privobex.BuildMaster.Shims
{
    public static class Templating
    {
        public static string Apply(TextReader source, IDictionary<string, string> replacements)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (replacements == null)
                throw new ArgumentNullException("replacements");

            var processed = ProcessedString.Load(source);
            var context = new Context(replacements);
            // Evaluation can yield a null string, which is mapped to empty here.
            return processed.Evaluate(context).AsString() ?? string.Empty;
        }
        public static string Apply(Stream source, IDictionary<string, string> replacements)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (replacements == null)
                throw new ArgumentNullException("replacements");

            // Delegates to the TextReader overload, which does the parsing and evaluation.
            return Apply(new StreamReader(source), replacements);
        }
        public static string Apply(string source, IDictionary<string, string> replacements)
        {
            if (replacements == null)
                throw new ArgumentNullException("replacements");

            // Null source is parsed as empty text, so the result is then an empty string.
            var processed = ProcessedString.Parse(source ?? string.Empty);
            var context = new Context(replacements);
            return processed.Evaluate(context).AsString() ?? string.Empty;
        }

        /// <summary>
        /// Evaluation context that resolves variables only from the replacements dictionary and
        /// resolves no functions.
        /// </summary>
        private sealed class Context : IVariableEvaluationContext
        {
            private readonly IDictionary<string, string> replacements;
            public Context(IDictionary<string, string> replacements)
            {
                this.replacements = replacements;
            }
            public RuntimeValue? TryEvaluateFunction(RuntimeVariableName functionName, IList<RuntimeValue> arguments)
            {
                return null;
            }

            public Task<RuntimeValue?> TryEvaluateFunctionAsync(RuntimeVariableName functionName, IList<RuntimeValue> arguments)
            {
                return Task.FromResult<RuntimeValue?>(null);
            }

            public RuntimeValue? TryGetVariableValue(RuntimeVariableName variableName)
            {
                // Matches on the variable's Name alone; a name missing from the dictionary yields
                // a null string before the cast.
                return (RuntimeValue)this.replacements.GetValueOrDefault(variableName.Name);
            }
        }
    }

}
