// Stand-in for the server's file-system helpers (Privobex.IO) over the local disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Privobex.IO
{
    public static class PathEx
    {
        public static string Combine(params string[] paths) => Path.Combine(paths.Where(p => !string.IsNullOrEmpty(p)).ToArray());
        public static string GetDirectoryName(string path) => Path.GetDirectoryName(path);
    }

    public static class FileEx
    {
        public static FileStream Open(string path, FileMode mode, FileAccess access, FileShare share) => File.Open(path, mode, access, share);
    }

    public static class DirectoryEx
    {
        public static void Create(string path) => Directory.CreateDirectory(path);
    }

    public class SlimFileSystemInfo
    {
        public SlimFileSystemInfo(string fullName)
        {
            this.FullName = fullName;
        }

        public string FullName { get; }
        public string Name => Path.GetFileName(this.FullName);
        public string DirectoryName => Path.GetDirectoryName(this.FullName);
    }

    public sealed class SlimFileInfo : SlimFileSystemInfo
    {
        public SlimFileInfo(string fullName)
            : base(fullName)
        {
        }
    }

    public sealed class SlimDirectoryInfo : SlimFileSystemInfo
    {
        public SlimDirectoryInfo(string fullName)
            : base(fullName)
        {
        }
    }

    public sealed class MaskingContext
    {
        public static readonly MaskingContext IncludeAll = new MaskingContext(new[] { "**" }, null);

        public MaskingContext(IEnumerable<string> includes, IEnumerable<string> excludes)
        {
            this.Includes = includes?.ToArray();
            this.Excludes = excludes?.ToArray();
        }

        public IEnumerable<string> Includes { get; }
        public IEnumerable<string> Excludes { get; }

        public bool IsMatch(string relativePath)
        {
            relativePath = relativePath.Replace('\\', '/');
            return (this.Includes ?? new[] { "**" }).Any(m => Matches(m, relativePath)) && !(this.Excludes ?? new string[0]).Any(m => Matches(m, relativePath));
        }

        private static bool Matches(string mask, string path)
        {
            var pattern = Regex.Escape(mask.Replace('\\', '/').TrimStart('/'))
                .Replace(@"\*\*", "\u0001")
                .Replace(@"\*", "[^/]*")
                .Replace(@"\?", "[^/]")
                .Replace("\u0001", ".*");
            return Regex.IsMatch(path, "^" + pattern + "$", RegexOptions.IgnoreCase);
        }
    }
}
