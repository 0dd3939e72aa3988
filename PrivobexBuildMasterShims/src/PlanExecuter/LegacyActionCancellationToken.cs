/*
 * Adapts a CancellationToken to the legacy action interface, forwarding both the check and the
 * throw to the wrapped token; the throw raises OperationCanceledException.
 */
using System.Threading;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal sealed class LegacyActionCancellationToken : IActionCancellationToken
    {
        private readonly CancellationToken token;

        public LegacyActionCancellationToken(CancellationToken token)
        {
            this.token = token;
        }

        public bool IsCancellationRequested => this.token.IsCancellationRequested;

        public void ThrowIfCancellationRequested() => this.token.ThrowIfCancellationRequested();
    }
}
