/*
 * Success response whose content is a single name-value pair, with status 200 unless another code
 * is given.
 */
using Microsoft.AspNetCore.Http;
using RalraTra.Primitives.Types.Models;

namespace RalraTra.Web.Rest.Responses
{
    public class ApiNameValueSuccessResponse<T> : ApiSuccessResponse<NameValuePair<T>>
    {
        public ApiNameValueSuccessResponse(NameValuePair<T> content = null) : base(content)
        {
            StatusCode = StatusCodes.Status200OK;
        }
        /// <summary>
        /// StatusCode is assigned again after the base constructor has already stored the same
        /// value.
        /// </summary>
        public ApiNameValueSuccessResponse(NameValuePair<T> content = null, int statusCode = StatusCodes.Status200OK) : base(content, statusCode)
        {
            StatusCode = statusCode;
        }
    }
}
