using Microsoft.AspNetCore.Mvc;
using RalraTra.Web.Rest.Responses;

namespace RalraTra.Web.Rest.Results;

public class ApiResourceCreatedResult : ObjectResult
{
	public ApiResourceCreatedResult(object value, int? statusCode)
		: base(value: null)
	{
		StatusCode = statusCode;
		Value = new ApiResourceCreatedResponse(value, statusCode);
	}
}
