// Stand-in for the server's web helpers and user context (Privobex.BuildMaster.Web, .Web.Security).
using System;
using System.Collections.Generic;
using Privobex.BuildMaster.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Web
{
    public static class WUtil
    {
        public static string FormatUtcDateTime(DateTime value) => value.ToString("yyyy-MM-dd HH:mm:ss") + " UTC";
    }
}

namespace Privobex.BuildMaster.Web.Security
{
    public static class WebUserContext
    {
        public static readonly Dictionary<int, IUserDirectory> UserDirectories = new Dictionary<int, IUserDirectory>();

        public static IUserDirectory GetUserDirectory(int directoryId) => UserDirectories[directoryId];
    }
}
