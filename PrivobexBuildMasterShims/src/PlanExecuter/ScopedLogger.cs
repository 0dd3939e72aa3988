/*
 * Logs messages for one scope of an execution. Each message raises MessageLogged and is then
 * written to the execution log through a stored procedure. The entry is keyed by execution id and
 * scope sequence.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal sealed class ScopedLogger : ILogger
    {
        public ScopedLogger(int executionId, int scopeSequence)
        {
            this.ExecutionId = executionId;
            this.ScopeSequence = scopeSequence;
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public int ExecutionId { get; }
        public int ScopeSequence { get; }

        public void Log(MessageLevel logLevel, string message)
        {
            var messageLogged = this.MessageLogged;
            if (messageLogged != null)
                messageLogged(this, new LogMessageEventArgs(logLevel, message));

            // Both ids must be positive for the database write. Otherwise only the event fires.
            // The message is stored as UTF-8 bytes with a UTC timestamp.
            if (this.ExecutionId > 0 && this.ScopeSequence > 0)
                StoredProcs.Executions_AddLogEntry(this.ExecutionId, this.ScopeSequence, (int)logLevel, UTF8Encoding.GetBytes(message), DateTime.UtcNow).Execute();
        }
    }
}
