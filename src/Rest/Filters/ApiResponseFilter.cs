/*
 * Result filter that rewrites action results just before they execute. Object results and bare
 * status-code results are judged by value and status code. Empty results always fall to the error
 * path, and any other result type passes through untouched. Every path replaces Result first where
 * needed and then calls next once, so the replacement is what gets written.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using RalraTra.Web.Rest.Results;

namespace RalraTra.Web.Rest.Filters
{
    /// <summary>
    /// Wraps object and status-code results in the uniform envelope; failures and empty results
    /// become error-detail results.
    /// </summary>
    public class ApiResponseFilter : IAsyncResultFilter
    {
        private readonly ILogger<ApiResponseFilter> _logger;
        private static readonly JsonSerializerOptions LogSerializationOptions = new()
        {
            WriteIndented = true
        };

        public ApiResponseFilter(ILogger<ApiResponseFilter> logger) {
            _logger = logger;
        }

        public async Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next) {

			// A StatusCodeResult such as NotFound() becomes an object result with no value and the
			// same code, so it meets the same value and status checks as an ObjectResult.
			var result = context.Result switch
            {
                ObjectResult objectResult => objectResult,
                StatusCodeResult statusCodeResult => new ObjectResult(null)
                {
                    StatusCode = statusCodeResult.StatusCode
                },
                _ => null
            };

            // Files, content, redirects, JSON and views carry their own body and status, so they
            // pass through as they are.
            if (result == null && context.Result is not EmptyResult)
            {
                await next();
                return;
            }

            // For an empty result, result is null here, so value is null and statusCode falls back
            // to 200.
            var value = result?.Value;
            var statusCode = result?.StatusCode ?? StatusCodes.Status200OK;

            // Example: NoContent() arrives with a null value and status 204, so it is logged and
            // becomes an error-detail result with 204. Ok(data) with non-null data and status 200
            // skips this block.
            if (result == null || result.Value == null || statusCode >= StatusCodes.Status400BadRequest)
            {
                string contextResultJson;
                // Serializing the original result can throw for values the serializer cannot
                // handle, so a placeholder keeps the log entry from failing.
                try
                {
                    contextResultJson = JsonSerializer.Serialize(context.Result, LogSerializationOptions);
                }
                catch
                {
                    contextResultJson = "[unserializable result]";
                }
                _logger.LogError(
                    "[-- {Filter}.{Method}:{Controller} ---] : {ResultJson}",
                    nameof(ApiResponseFilter),
                    nameof(OnResultExecutionAsync),
                    "Controller",
                    contextResultJson);

                // HttpValidationProblemDetails derives from ProblemDetails, so it must be tested
                // first or the broader branch would take it.
                if (value is HttpValidationProblemDetails validationProblemDetails)
                {
                    context.Result = new ApiExceptionDetailResult(validationProblemDetails, statusCode);
                }
                else if (value is ProblemDetails problemDetails)
                {
                    context.Result = new ApiExceptionDetailResult(problemDetails, statusCode);
                }
                else if (value is Exception exceptionDetails)
                {
                    context.Result = new ApiExceptionDetailResult(exceptionDetails, statusCode);
                }
                else
                {
                    // Covers a null value and any other object returned with an error status.
                    context.Result = new ApiExceptionDetailResult(value, statusCode);
                }

                await next();
                return;
            }

            // Only an exact 201 gives the created envelope; any other code under 400, such as 202,
            // is wrapped as a success result carrying that code.
            context.Result = statusCode switch
            {
                StatusCodes.Status201Created => new ApiResourceCreatedResult(value, statusCode),
                _ => new ApiSuccessResult(value, statusCode)
            };

            await next();
        }
    }
}
