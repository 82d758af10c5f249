/*
 * Created-resource responses in two forms, a generic one over reference-type content and an
 * untyped one holding any object. Both default to status 201 and accept another code.
 */
using Microsoft.AspNetCore.Http;

namespace RalraTra.Web.Rest.Responses
{
    public class ApiResourceCreatedResponse<T> : ApiSuccessResponse<T> where T : class
    {
        public ApiResourceCreatedResponse(T content) : base(content)
        {
            StatusCode = StatusCodes.Status201Created;
        }

        public ApiResourceCreatedResponse(T content = null, int statusCode = StatusCodes.Status201Created) : base(content, statusCode)
        {
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Derives from ApiResponse directly, not from ApiSuccessResponse, so an instance of it is not
    /// an ApiSuccessResponse.
    /// </summary>
    public class ApiResourceCreatedResponse : ApiResponse
    {
        public object Content { get; set; }

        public ApiResourceCreatedResponse(object content)
        {
            Content = content;
            StatusCode = StatusCodes.Status201Created;
        }

        /// <summary>
        /// The status code is nullable here, so passing null leaves the response with no status
        /// code.
        /// </summary>
        public ApiResourceCreatedResponse(object content = null, int? statusCode = StatusCodes.Status201Created)
        {
            Content = content;
            StatusCode = statusCode;
        }
    }
}
