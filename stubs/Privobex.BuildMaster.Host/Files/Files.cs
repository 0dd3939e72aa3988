// Stand-in for the server's directory listing commands (Privobex.BuildMaster.Files).
using System.IO;
using System.Linq;

namespace Privobex.BuildMaster.Files
{
    public sealed class GetDirectoryEntryCommand
    {
        public string Path { get; set; }
        public bool Recurse { get; set; }
        public bool IncludeRootPath { get; set; }
    }

    public sealed class GetDirectoryEntryResult
    {
        public GetDirectoryEntryResult(DirectoryEntryInfo entry)
        {
            this.Entry = entry;
        }

        public DirectoryEntryInfo Entry { get; }
    }

    public sealed class DirectoryEntryInfo
    {
        public DirectoryEntryInfo(string path)
        {
            this.Path = path;
        }

        public string Path { get; }
        public string[] Files => Directory.Exists(this.Path) ? Directory.GetFiles(this.Path) : new string[0];
        public DirectoryEntryInfo[] SubDirectories => Directory.Exists(this.Path) ? Directory.GetDirectories(this.Path).Select(d => new DirectoryEntryInfo(d)).ToArray() : new DirectoryEntryInfo[0];
    }
}
