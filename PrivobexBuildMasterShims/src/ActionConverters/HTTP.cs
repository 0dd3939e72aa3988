/*
 * Converts a legacy HTTP request step into an HttpGetOperation, passing the URL, method and error
 * status codes through legacy-expression conversion and copying the response-logging flag.
 */
using System.Runtime.CompilerServices;
using Privobex.BuildMaster.Extensibility.Actions.HTTP;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Shims.Operations.HTTP;

namespace Privobex.BuildMaster.Shims.ActionConverters
{
    internal static class HTTP
    {
        public sealed class Get : IActionOperationConverter<HttpGetAction, HttpGetOperation>
        {
            public ConvertedOperation<HttpGetOperation> ConvertActionToOperation(HttpGetAction action, IActionConverterContext context)
            {
                return new HttpGetOperation
                {
                    Url = context.ConvertLegacyExpression(action.Url),
                    Method = context.ConvertLegacyExpression(action.HttpMethod),
                    ErrorStatusCodes = context.ConvertLegacyExpression(action.ErrorStatusCodes),
                    LogResponseBody = action.LogResponseBody,
                    ResponseBodyVariable = action.SaveResponseBodyAsVariable ? "HttpResponseBody" : null
                };
            }
        }
    }
}
