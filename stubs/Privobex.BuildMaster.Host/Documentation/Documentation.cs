// Stand-in for the server's rich descriptions (Privobex.BuildMaster.Documentation).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace Privobex.BuildMaster.Documentation
{
    public interface IRichDescriptionNode
    {
        void WritePlainText(TextWriter writer);
        void WriteHtml(TextWriter writer);
    }

    public class RichDescription : IRichDescriptionNode
    {
        public RichDescription(params object[] contents)
        {
            this.Contents = contents ?? new object[0];
        }

        public IReadOnlyList<object> Contents { get; }

        public void WritePlainText(TextWriter writer)
        {
            foreach (var item in this.Contents)
            {
                if (item is IRichDescriptionNode node)
                    node.WritePlainText(writer);
                else
                    writer.Write(item);
            }
        }

        public void WriteHtml(TextWriter writer)
        {
            foreach (var item in this.Contents)
            {
                if (item is IRichDescriptionNode node)
                    node.WriteHtml(writer);
                else
                    writer.Write(WebUtility.HtmlEncode(item?.ToString()));
            }
        }

        public override string ToString()
        {
            var writer = new StringWriter();
            this.WritePlainText(writer);
            return writer.ToString();
        }
    }

    public sealed class ExtendedRichDescription
    {
        public ExtendedRichDescription(RichDescription shortDescription, RichDescription longDescription = null)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
        }

        public RichDescription ShortDescription { get; }
        public RichDescription LongDescription { get; }
    }

    public class Hilite : RichDescription
    {
        public Hilite(string text)
            : base(text)
        {
        }
    }

    public sealed class DirectoryHilite : Hilite
    {
        public DirectoryHilite(string path)
            : base(string.IsNullOrEmpty(path) ? "$WorkingDirectory" : path)
        {
        }
    }

    public sealed class MaskHilite : Hilite
    {
        public MaskHilite(IEnumerable<string> includes, IEnumerable<string> excludes)
            : base(string.Join(", ", (includes ?? new[] { "**" }).Concat((excludes ?? new string[0]).Select(e => "!" + e))))
        {
        }
    }
}
