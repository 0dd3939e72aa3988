/*
 * Holds the result of an import: the plan script rendered to text, plus a read-only copy of the
 * messages logged while importing.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using System.IO;

namespace Privobex.BuildMaster.Shims
{
    public sealed class ImportedPlan
    {
        /// <summary>
        /// A null script leaves Script null. The messages are copied into an array, so later
        /// changes to the source sequence are not reflected here.
        /// </summary>
        internal ImportedPlan(ScopedStatementBlock script, IEnumerable<IMessage> logMessages)
        {
            if (script != null)
            {
                var sw = new StringWriter();
                script.Write(new ScriptWriter(sw));
                this.Script = sw.ToString();
            }

            this.Log = Array.AsReadOnly(logMessages.ToArray<IMessage>());
        }

        public string Script { get; }
        public ReadOnlyCollection<IMessage> Log { get; }

        /// <summary>
        /// Minimal message carrying only a level and text; category, context data and details are
        /// always null.
        /// </summary>
        internal sealed class LogMessage : IMessage
        {
            public LogMessage(MessageLevel level, string message)
            {
                this.Level = level;
                this.Message = message;
            }

            public MessageLevel Level { get; }
            public string Message { get; }

            public string Category => null;
            public object ContextData => null;
            public string Details => null;
        }
    }
}
