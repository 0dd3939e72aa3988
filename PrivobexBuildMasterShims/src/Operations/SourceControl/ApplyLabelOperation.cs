/*
 * Applies a user-defined label to a path in the repository through the configured source control
 * provider. The base class creates the provider, this operation checks it for ILabelingProvider
 * support, and the using block disposes it whether labeling succeeds or not.
 */
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Extensibility.Providers;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Shims.Operations.SourceControl
{
    [ScriptAlias("Apply-Label")]
    [OperationProperties("Apply Label", "Applies a label to source files in the repository.")]
    [Tag("source-control")]
    public sealed class ApplyLabelOperation : SourceControlOperationBase
    {
        [ScriptAlias("Label")]
        public string UserDefinedLabel { get; set; }
        [ScriptAlias("To")]
        public string SourcePath { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(
                new RichDescription("Label ", new Hilite((string)config["SourcePath"])),
                new RichDescription("with ", new Hilite((string)config["UserDefinedLabel"])));
        }
        /// <summary>
        /// Runs synchronously and returns an already completed task; an unsupported provider is
        /// reported through the log rather than an exception, so the task still completes normally.
        /// </summary>
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            using (var provider = this.GetProvider(context))
            {
                var lProvider = provider as ILabelingProvider;
                if (lProvider == null)
                {
                    // The provider's display name comes from the ProviderProperties attribute on
                    // its runtime type.
                    this.LogError("The {0} provider does not support labeling. Consider using the \"Tag\" action instead. For more information, consult the documentation on Source Control Integration.", provider.GetType().GetCustomAttribute<ProviderPropertiesAttribute>().Name);
                    return Task.FromResult<object>(null);
                }

                this.LogInformation(string.Format("Applying label \"{0}\" to path \"{1}\" ...", this.UserDefinedLabel, this.SourcePath));
                lProvider.ApplyLabel(this.UserDefinedLabel, this.SourcePath);
                this.LogInformation("Apply label to source control path complete.");
            }
            return Task.FromResult<object>(null);
        }
    }
}
