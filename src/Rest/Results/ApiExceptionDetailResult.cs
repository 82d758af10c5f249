/*
 * MVC results that carry an ApiExceptionDetailResponse body. The object constructor builds the
 * body from the value's runtime type with the same code; the Exception constructor wraps it in
 * ApiException and sets status 500.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RalraTra.Web.Rest.Filters;
using RalraTra.Web.Rest.Responses;

namespace RalraTra.Web.Rest.Results;

public class ApiExceptionDetailResult : ObjectResult
{
	public ApiExceptionDetailResult(ApiExceptionDetailResponse response)
	: base(response)
	{
		StatusCode = response.StatusCode;
	}

	public ApiExceptionDetailResult(object value, int? statusCode)
		: base(value: null)
	{
		StatusCode = statusCode;
		Value = new ApiExceptionDetailResponse(value, statusCode);
	}

	public ApiExceptionDetailResult(Exception value)
	   : base(value: null)
	{
		StatusCode = StatusCodes.Status500InternalServerError;
		Value = new ApiExceptionDetailResponse(new ApiException(value));
	}
}
