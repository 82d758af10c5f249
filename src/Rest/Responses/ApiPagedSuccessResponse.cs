/*
 * Success response whose content is a paged result, with status 200 unless another code is passed.
 */
using Microsoft.AspNetCore.Http;
using RalraTra.Common.Paging;
using RalraTra.Primitives.Types.Models;

namespace RalraTra.Web.Rest.Responses
{
    public class ApiPagedSuccessResponse<T> : ApiSuccessResponse<PagedResult<T>>
    {
        public ApiPagedSuccessResponse(PagedResult<T> content = null) : base(content)
        {
            StatusCode = StatusCodes.Status200OK;
        }
        /// <summary>
        /// StatusCode is set again here with the value the base constructor already stored.
        /// </summary>
        public ApiPagedSuccessResponse(PagedResult<T> content = null, int statusCode = StatusCodes.Status200OK) : base(content, statusCode)
        {
            StatusCode = statusCode;
        }
    }
}
