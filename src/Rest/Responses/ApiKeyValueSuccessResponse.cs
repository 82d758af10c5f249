/*
 * Success response whose content is a single-parameter KeyValuePair<T>; each constructor sets
 * StatusCode after the base call, to 200 or to the given code.
 */
using Microsoft.AspNetCore.Http;
using RalraTra.Primitives.Types.Models;

namespace RalraTra.Web.Rest.Responses;

public class ApiKeyValueSuccessResponse<T> : ApiSuccessResponse<KeyValuePair<T>>
{
	public ApiKeyValueSuccessResponse(KeyValuePair<T>? content = null) : base(content)
	{
		StatusCode = StatusCodes.Status200OK;
	}

	public ApiKeyValueSuccessResponse(int statusCode = StatusCodes.Status200OK, KeyValuePair<T>? content = null) : base(content, statusCode)
	{
		StatusCode = statusCode;
	}
}
