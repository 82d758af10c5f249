using Microsoft.AspNetCore.Mvc;
using RalraTra.Web.Rest.Responses;

namespace RalraTra.Web.Rest.Results;

public class ApiSuccessResult : ObjectResult
{
	public ApiSuccessResult(object value, int? statusCode)
		: base(value: null)
	{
		StatusCode = statusCode;
		Value = new ApiSuccessResponse(value, statusCode);
	}
}
