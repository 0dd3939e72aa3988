/*
 * Tests ShimFactory and Templating through xunit cases. The cases cover formatting lists as script
 * text, running a command line through both the local and remote execution-context overloads, and
 * writing variable-bearing text as plain text and HTML. They also cover template substitution from
 * a string, a reader and a stream. Each test builds a new ShimFactory, so no state carries between
 * cases. The command-line tests share RunAsync, which picks the overload by casting one Context
 * object that implements both interfaces; they start /bin/sh and /bin/sleep, so they need a
 * Unix-like host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.ExecutionEngine.Executer;
using Xunit;

namespace Privobex.BuildMaster.Shims.Tests
{
    public sealed class ShimFactoryTests
    {
        /// <summary>
        /// Eighty 'a' characters: the length the cut test expects to keep, with three more
        /// characters appended to go past it.
        /// </summary>
        private static readonly string A80 = new string('a', 80);

        /// <summary>
        /// The cases fix the list format: null stays null, an empty array becomes "@()", one
        /// element is written bare with no list syntax, and two or more are joined with ", " inside
        /// "@(...)" without quoting, even when an element holds a space.
        /// </summary>
        [Theory]
        [InlineData(null, null)]
        [InlineData(new string[0], "@()")]
        [InlineData(new[] { "a" }, "a")]
        [InlineData(new[] { "a", "b c" }, "@(a, b c)")]
        public void FormatValue_WritesListsAsScriptText(string[] value, string expected)
        {
            Assert.Equal(expected, new ShimFactory().FormatValue(typeof(IEnumerable<string>), value));
        }

        [Fact]
        public void FormatValue_WritesOtherValuesAsText()
        {
            // A value whose type is not a string list is expected to come back as its plain text
            // form, so the int 42 gives "42".
            Assert.Equal("42", new ShimFactory().FormatValue(typeof(int), 42));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ExecuteCommandLineAsync_StreamsOutputAndErrorLinesAndReturnsExitCode(bool remote)
        {
            var output = new List<string>();
            var errors = new List<string>();
            // The script prints the working directory first, so the first output line proves
            // WorkingDirectory was used; "err" goes to stderr to test the error callback, and exit
            // 3 checks that a nonzero exit code is returned rather than thrown.
            var startInfo = new AgentProcessStartInfo { FileName = "/bin/sh", Arguments = "-c \"pwd; echo out; echo err >&2; exit 3\"", WorkingDirectory = Path.GetTempPath() };

            var exitCode = await this.RunAsync(remote, new Context(), startInfo, output.Add, errors.Add);

            Assert.Equal(3, exitCode);
            // pwd prints no trailing separator while the temp path ends in one, hence the TrimEnd
            // before comparing.
            Assert.Equal(new[] { Path.GetTempPath().TrimEnd('/'), "out" }, output);
            Assert.Equal(new[] { "err" }, errors);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task ExecuteCommandLineAsync_StopsOnCancelAndRejectsNullArguments(bool remote)
        {
            // A 30 second sleep far outlasts the 300 ms token, so the call can only end by
            // cancellation; ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            var startInfo = new AgentProcessStartInfo { FileName = "/bin/sleep", Arguments = "30" };
            using (var cancel = new CancellationTokenSource(300))
            {
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => this.RunAsync(remote, new Context { CancellationToken = cancel.Token }, startInfo, s => { }, s => { }));
            }

            // Both overloads must report the parameter names "context" and "startInfo"; a null
            // context casts without error, so the check has to come from ExecuteCommandLineAsync
            // itself.
            Assert.Equal("context", (await Assert.ThrowsAsync<ArgumentNullException>(() => this.RunAsync(remote, null, startInfo, s => { }, s => { }))).ParamName);
            Assert.Equal("startInfo", (await Assert.ThrowsAsync<ArgumentNullException>(() => this.RunAsync(remote, new Context(), null, s => { }, s => { }))).ParamName);
        }

        /// <summary>
        /// Plain text passes unchanged and is HTML-encoded; $name and ${other} both become $name
        /// form inside variable spans; in "$f(a&lt;, $b)" the "$f(" and ")" get separate spans with
        /// the encoded argument and the nested $b span between them; "@(" is treated the same way;
        /// an unclosed "${x" stays literal; null gives empty output in both forms.
        /// </summary>
        [Theory]
        [InlineData("plain <b> & text", "plain <b> & text", "plain &lt;b&gt; &amp; text")]
        [InlineData("Hi $name and ${other}!", "Hi $name and $other!", "Hi <span class=\"variable\">$name</span> and <span class=\"variable\">$other</span>!")]
        [InlineData("$f(a<, $b)", "$f(a<, $b)", "<span class=\"variable\">$f(</span>a&lt;, <span class=\"variable\">$b</span><span class=\"variable\">)</span>")]
        [InlineData("@(x, y)", "@(x, y)", "<span class=\"variable\">@(</span>x, y<span class=\"variable\">)</span>")]
        [InlineData("${x <", "${x <", "${x &lt;")]
        [InlineData(null, "", "")]
        public void CreateStandardText_WritesPlainTextAndHtml(string text, string plain, string html)
        {
            // The cast reaches WritePlainText and WriteHtml on the concrete shim.
            var shim = (StandardTextShim)new ShimFactory().CreateStandardText(text);
            var plainWriter = new StringWriter();
            var htmlWriter = new StringWriter();

            shim.WritePlainText(plainWriter);
            shim.WriteHtml(htmlWriter);

            Assert.Equal(plain, plainWriter.ToString());
            Assert.Equal(html, htmlWriter.ToString());
        }

        [Fact]
        public void CreateStandardText_CutsTextOver80Characters()
        {
            var writer = new StringWriter();
            ((StandardTextShim)new ShimFactory().CreateStandardText(A80 + "bcd")).WritePlainText(writer);
            Assert.Equal(A80, writer.ToString());
        }

        [Fact]
        public void TemplatingApply_ReplacesVariablesFromStringReaderAndStream()
        {
            var replacements = new Dictionary<string, string> { ["name"] = "Web", ["version"] = "1.2" };
            // The braced form is used where "_" follows the name, so the name ends at the brace;
            // the "." after $version is not read as part of that name.
            const string template = "Deploy $name to ${name}_$version.";

            Assert.Equal("Deploy Web to Web_1.2.", Templating.Apply(template, replacements));
            Assert.Equal("Deploy Web to Web_1.2.", Templating.Apply(new StringReader(template), replacements));
            Assert.Equal("Deploy Web to Web_1.2.", Templating.Apply(new MemoryStream(Encoding.UTF8.GetBytes(template)), replacements));
            // A template that is only a variable checks substitution at the very end of input, and
            // a null string must give an empty string rather than null.
            Assert.Equal("Web", Templating.Apply("$name", replacements));
            Assert.Equal(string.Empty, Templating.Apply((string)null, replacements));
        }

        [Fact]
        public void TemplatingApply_RejectsNullArguments()
        {
            var replacements = new Dictionary<string, string>();
            Assert.Equal("replacements", Assert.Throws<ArgumentNullException>(() => Templating.Apply("x", null)).ParamName);
            Assert.Equal("replacements", Assert.Throws<ArgumentNullException>(() => Templating.Apply(new StringReader("x"), null)).ParamName);
            Assert.Equal("replacements", Assert.Throws<ArgumentNullException>(() => Templating.Apply(new MemoryStream(), null)).ParamName);
            // The casts pick the overload, since a bare null would be ambiguous between the
            // TextReader and Stream forms.
            Assert.Equal("source", Assert.Throws<ArgumentNullException>(() => Templating.Apply((TextReader)null, replacements)).ParamName);
            Assert.Equal("source", Assert.Throws<ArgumentNullException>(() => Templating.Apply((Stream)null, replacements)).ParamName);
        }

        /// <summary>
        /// A null context or startInfo is passed straight through, so the argument checks the tests
        /// expect come from the factory.
        /// </summary>
        private Task<int> RunAsync(bool remote, Context context, AgentProcessStartInfo startInfo, Action<string> logOutput, Action<string> logError)
        {
            var factory = new ShimFactory();
            return remote
                ? factory.ExecuteCommandLineAsync((IRemoteOperationExecutionContext)context, startInfo, logOutput, logError)
                : factory.ExecuteCommandLineAsync((IOperationExecutionContext)context, startInfo, logOutput, logError);
        }

        // The server hands the context in; this one gives the stand-in's local agent.
        private sealed class Context : IOperationExecutionContext, IRemoteOperationExecutionContext
        {
            /// <summary>
            /// Every property but Agent, CancellationToken and ResolvePath returns null or zero;
            /// ResolvePath gives its input back unchanged, and CancellationToken defaults to
            /// CancellationToken.None unless the cancel test sets it.
            /// </summary>
            public AgentBase Agent { get; } = new AgentBase();
            public int? ApplicationId => null;
            public int? DeployableId => null;
            public string DeployableName => null;
            public string ReleaseNumber => null;
            public string BuildNumber => null;
            public int ExecutionId => 0;
            public CancellationToken CancellationToken { get; set; }
            public IExecuterContext ExecuterContext => null;
            public IDeployableInfo GetDeployable(string deployableName) => null;
            public string ResolvePath(string path) => path;
        }
    }
}
