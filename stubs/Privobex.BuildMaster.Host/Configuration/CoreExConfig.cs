// Stand-in for the server's settings (Privobex.BuildMaster.Configuration): environment variables BM_<Name>, with plain defaults.
using System;
using System.IO;

namespace Privobex.BuildMaster.Configuration
{
    public static class CoreExConfig
    {
        public static string ArtifactsBasePath => Get("ArtifactsBasePath") ?? Path.Combine(Path.GetTempPath(), "bm", "artifacts");
        public static string AgentWorkingDirectory => Get("AgentWorkingDirectory") ?? Path.Combine(Path.GetTempPath(), "bm", "agent");
        public static bool UseUniqueExecutionTempDirectory => bool.TryParse(Get("UseUniqueExecutionTempDirectory"), out var value) && value;
        public static int UserDirectoryId => int.TryParse(Get("UserDirectoryId"), out var value) ? value : 1;
        public static string BuildMaster_BaseUrl => Get("BaseUrl") ?? "http://localhost/";
        public static string EmailFromAddress => Get("EmailFromAddress") ?? "buildmaster@localhost";
        public static string SmtpHost => Get("SmtpHost") ?? "127.0.0.1";
        public static int SmtpPort => int.TryParse(Get("SmtpPort"), out var value) ? value : 25;

        private static string Get(string name) => Environment.GetEnvironmentVariable("BM_" + name);
    }
}
