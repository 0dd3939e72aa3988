// Stand-in for the server's user-directory types that extensions implement (Privobex.BuildMaster.Extensibility.UserDirectories).
using System.Collections.Generic;

namespace Privobex.BuildMaster.Extensibility.UserDirectories
{
    public interface IUserDirectoryPrincipal
    {
        string Name { get; }
    }

    public interface IUserDirectoryUser : IUserDirectoryPrincipal
    {
        string EmailAddress { get; }
    }

    public interface IUserDirectory
    {
        IUserDirectoryPrincipal TryGetPrincipal(string principalName);
        IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName);
    }
}
