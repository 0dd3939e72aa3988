/*
 * Copies a release deployable row into a small read-only object whose text form marks deployables
 * referenced from another application.
 */
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Operations;

namespace Privobex.BuildMaster.Shims.PlanExecuter
{
    internal sealed class DeployableInfo : IDeployableInfo
    {
        public DeployableInfo(ReleaseDeployables_Extended deployable)
        {
            this.DeployableId = deployable.Deployable_Id;
            this.Name = deployable.Deployable_Name;
            this.ApplicationName = deployable.Referenced_Application_Name;
            // A deployable counts as imported only when a referenced application is set and
            // differs from the owning one.
            this.IsImported = deployable.Referenced_Application_Id != null && deployable.Referenced_Application_Id != deployable.Application_Id;
        }

        public int DeployableId { get; }
        public string Name { get; }
        public string ApplicationName { get; }
        public bool IsImported { get; }

        /// <summary>
        /// For example, Lib from application Shared prints as Shared::Lib.
        /// </summary>
        public override string ToString() => this.IsImported ? this.ApplicationName + "::" + this.Name : this.Name;
    }
}
