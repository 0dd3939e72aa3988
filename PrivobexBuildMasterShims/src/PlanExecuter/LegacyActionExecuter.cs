/*
 * Runs a legacy action through ActionExecuterBase, handing it a LegacyActionExecutionContext and
 * relaying the action's log messages. The constructor subscribes to the action's MessageLogged
 * event. Each message then updates ErrorLogged and is re-raised from this executer. Messages
 * written through this executer's ILogger go back into the action's own Log method.
 */
using System;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal sealed class LegacyActionExecuter : ActionExecuterBase, ILogger
    {
        private readonly LegacyActionExecutionContext context;

        public LegacyActionExecuter(ActionBase action, LegacyActionExecutionContext context, int? extensionConfigurationId)
            : base(action, extensionConfigurationId)
        {
            this.context = context;
            action.MessageLogged += this.Action_MessageLogged;
        }

        public event EventHandler<LogMessageEventArgs> MessageLogged;

        public bool ErrorLogged { get; private set; }

        protected internal override IActionExecutionContext GetExecutionContext()
        {
            return this.context;
        }

        void ILogger.Log(MessageLevel logLevel, string message)
        {
            this.Action.Log(logLevel, message);
        }

        private void Action_MessageLogged(object sender, LogMessageEventArgs e)
        {
            // ErrorLogged is set for Error or any higher level, and nothing here ever resets it.
            if (e.Level >= MessageLevel.Error)
                this.ErrorLogged = true;

            // Copying the delegate to a local first means an unsubscribe between the null check
            // and the call cannot cause a null reference.
            var messageLogged = this.MessageLogged;
            if (messageLogged != null)
                messageLogged(this, e);
        }
    }
}
