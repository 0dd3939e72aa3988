/*
 * Defines a plan operation that sends one HTTP request, logs the status code, can log the response
 * body, and can store that body in a runtime variable. IsErrorStatus decides which status codes
 * count as errors. An error status is only logged, so the body is still logged and stored after
 * it.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Privobex.BuildMaster.Documentation;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Shims.Operations.HTTP
{
    [OperationProperties("HTTP Request", "Sends an HTTP request to a URL.")]
    [ScriptAlias("Http-Get")]
    [Tag("http")]
    public sealed class HttpGetOperation : ExecuteOperation
    {
        [Required]
        [ScriptAlias("Url")]
        public string Url { get; set; }

        [ScriptAlias("Method")]
        public string Method { get; set; }

        [ScriptAlias("ErrorStatusCodes")]
        public string ErrorStatusCodes { get; set; }

        [ScriptAlias("LogResponseBody")]
        public bool LogResponseBody { get; set; }

        [ScriptAlias("ResponseBodyVariable")]
        public string ResponseBodyVariable { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            return new ExtendedRichDescription(new RichDescription(Util.CoalesceStr(config[nameof(Method)], "GET"), " ", new Hilite(config[nameof(Url)])));
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Method is optional and case-insensitive: GET is the fallback, and "post" becomes
            // POST.
            var method = new HttpMethod(Util.CoalesceStr(this.Method, "GET").ToUpperInvariant());
            this.LogInformation($"Sending {method} request to {this.Url}...");

            using (var client = new HttpClient())
            using (var response = await client.SendAsync(new HttpRequestMessage(method, this.Url), context.CancellationToken))
            {
                int status = (int)response.StatusCode;
                string body = await response.Content.ReadAsStringAsync();
                this.LogInformation($"Server responded with status code {status}.");

                if (this.LogResponseBody)
                    this.LogInformation("Response body: " + body);

                if (this.IsErrorStatus(status))
                    this.LogError($"Status code {status} is an error status code.");

                // The variable is only set when a name is given, and always as a scalar.
                if (!string.IsNullOrEmpty(this.ResponseBodyVariable))
                    context.ExecuterContext.SetVariable(new RuntimeVariableName(this.ResponseBodyVariable, RuntimeValueType.Scalar), body);
            }
        }

        /// <summary>
        /// Each comma-separated item is one code or a low-high range written with ':' or '-'. For
        /// "400:499, 500", status 404 matches the first item, and 500 matches the second, where the
        /// missing high bound falls back to the low one. An item whose first part isn't a number
        /// never matches, and a non-numeric high bound also falls back to the low one. With no list
        /// at all, any status from 400 up is an error.
        /// </summary>
        private bool IsErrorStatus(int status)
        {
            if (string.IsNullOrWhiteSpace(this.ErrorStatusCodes))
                return status >= 400;

            return this.ErrorStatusCodes.Split(',').Select(c => c.Trim().Split(':', '-')).Any(
                range => int.TryParse(range[0], out int low) && status >= low && status <= (range.Length > 1 && int.TryParse(range[1], out int high) ? high : low)
            );
        }
    }
}
