// Stand-in for the server's email notifier types (Privobex.BuildMaster.Extensibility.Notifiers).
using System.Net.Mail;
using Privobex.BuildMaster.Configuration;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public abstract class EmailNotifierBase
    {
    }

    public sealed class BuildMasterSmtpClient : SmtpClient
    {
        public BuildMasterSmtpClient()
            : base(CoreExConfig.SmtpHost, CoreExConfig.SmtpPort)
        {
        }
    }
}
