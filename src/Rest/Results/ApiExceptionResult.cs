/*
 * MVC result for plain error bodies: it copies Message and StatusCode from a given
 * ApiExceptionResponse or builds one from a message and code, and a message alone gets code 500.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RalraTra.Web.Rest.Responses;

namespace RalraTra.Web.Rest.Results;

public class ApiExceptionResult : ObjectResult
{
	public ApiExceptionResult(ApiExceptionResponse value)
	: base(value)
	{
		Message = value?.Message;
		StatusCode = value?.StatusCode;
	}

	public ApiExceptionResult(string message, int statusCode)
		: base(value: null)
	{
		Message = message;
		StatusCode = statusCode;
		Value = new ApiExceptionResponse(message, statusCode);
	}

	public ApiExceptionResult(string message) : this(message, StatusCodes.Status500InternalServerError) { }
	public string? Message { get; set; }
	public DateTime TimeStamp { get; set; }
}
