/*
 * Exception filter that maps an unhandled action exception to an API error result by exception
 * type. Unauthorized access gives 401, and HTTP request failures and bad-request exceptions keep
 * their own status code. Any other exception yields a detailed result outside production and a
 * generic message in production. Only that last group is logged, with the whole inner-exception
 * chain written as indented JSON.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RalraTra.Web.Rest.Results;

namespace RalraTra.Web.Rest.Filters
{
    public class ApiExceptionFilter : IExceptionFilter
    {
        private IWebHostEnvironment _env;
        private readonly ILogger<ApiExceptionFilter> _logger;
        private static readonly JsonSerializerOptions LogSerializationOptions = new()
        {
            WriteIndented = true
        };

        public ApiExceptionFilter(IWebHostEnvironment env, ILogger<ApiExceptionFilter> logger) {
            _env = env;
            _logger = logger;
        }

        public void OnException(ExceptionContext context) {
            IActionResult result = null;
            if (context.Exception is UnauthorizedAccessException)
            {
                result = new ApiExceptionResult(context.Exception.Message, StatusCodes.Status401Unauthorized);
            }
			else if(context.Exception is HttpRequestException httpRequestEx)
            {
				// A call that failed before any response has no status: it answers 500.
				result = new ApiExceptionResult(httpRequestEx.Message, (int)httpRequestEx.StatusCode.GetValueOrDefault(HttpStatusCode.InternalServerError));
			}
			else if (context.Exception is BadHttpRequestException badRequestEx)
			{
				result = new ApiExceptionResult(badRequestEx.Message, badRequestEx.StatusCode);
			}
            else {
                // IsProduction compares the environment name, so Development, Staging or any
                // custom name all send the exception details to the client.
                if (!_env.IsProduction())
                {
                    result = new ApiExceptionDetailResult(context.Exception);
                }
                else {
                    result = new ApiExceptionResult("Please report this issue to our dev team");
                }

                // Each exception in the chain becomes a plain object holding its message, source
                // and stack trace, so the log holds the outer and every inner exception.
                var exceptionJson = JsonSerializer.Serialize(FlattenException(context.Exception), LogSerializationOptions);
                _logger.LogError("[-- {Class}.{Method}:{Path} --] : {Message} \n {ExceptionJson}", "ApiExceptionFilter", "OnException", context.HttpContext.Request.Path, context.Exception.Message, exceptionJson);
            }

            // Every branch assigns a result, and a non-null Result makes MVC execute it instead of
            // letting the exception propagate.
            context.Result = result;
        }

        private static List<object> FlattenException(Exception ex)
        {
            var details = new List<object>();
            // Walks inward until InnerException is null. For example, a wrapper around an
            // IOException gives two entries. For an AggregateException only its first inner
            // exception is followed.
            for (Exception? current = ex; current != null; current = current.InnerException)
            {
                details.Add(new
                {
                    Message = current.Message,
                    Source = current.Source,
                    StackTrace = current.StackTrace
                });
            }
            return details;
        }
    }
}
