/*
 * Success envelopes in an untyped and a generic form, each storing content and a status code that
 * defaults to 200.
 */
using Microsoft.AspNetCore.Http;

namespace RalraTra.Web.Rest.Responses
{
    public class ApiSuccessResponse : ApiResponse
    {
        public object Content { get; set; }

        public ApiSuccessResponse(object content = null)
        {
            Content = content;
            StatusCode = StatusCodes.Status200OK;
        }

        /// <summary>
        /// Passing null for statusCode leaves StatusCode null, whereas the one-argument constructor
        /// always sets 200.
        /// </summary>
        public ApiSuccessResponse(object content = null, int? statusCode = StatusCodes.Status200OK)
        {
            Content = content;
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// The generic form derives from ApiResponse, not from ApiResponse&lt;T&gt;, and declares its
    /// own Content property.
    /// </summary>
    public class ApiSuccessResponse<T> : ApiResponse
    {
        public T Content { get; set; }

        public ApiSuccessResponse(T content)
        {
            Content = content;
            StatusCode = StatusCodes.Status200OK;
        }

        public ApiSuccessResponse(T content, int? statusCode = StatusCodes.Status200OK)
        {
            Content = content;
            StatusCode = statusCode;
        }
    }
}
