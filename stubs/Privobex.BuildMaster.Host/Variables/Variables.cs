// Stand-in for the server's variable evaluation (Privobex.BuildMaster.Variables).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Variables
{
    public sealed class StandardVariableEvaluationContext
    {
        private readonly IDictionary<string, string> variables;

        public StandardVariableEvaluationContext(IGenericBuildMasterContext context, IDictionary<string, string> variables)
        {
            this.Context = context;
            this.variables = new Dictionary<string, string>(variables, StringComparer.OrdinalIgnoreCase);
        }

        public IGenericBuildMasterContext Context { get; }

        public string Replace(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            return Regex.Replace(text, @"%(\w+)%|\$\{(\w+)\}", m => this.variables.TryGetValue(m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, out var value) ? value : m.Value);
        }
    }
}
