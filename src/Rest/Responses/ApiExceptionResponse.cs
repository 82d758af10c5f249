/*
 * Error body that adds Message to the base response: the parameterless and message-only
 * constructors set status 400, while the others pass the given code to the base.
 */
using Microsoft.AspNetCore.Http;

namespace RalraTra.Web.Rest.Responses;

public class ApiExceptionResponse : ApiResponse
{
	public ApiExceptionResponse()
		: base()
	{
		StatusCode = StatusCodes.Status400BadRequest;
	}
	public ApiExceptionResponse(string? message) : base()
	{
		StatusCode = StatusCodes.Status400BadRequest;
		Message = message;
	}
	public ApiExceptionResponse(int? statusCode) : base(statusCode) { }
	public ApiExceptionResponse(string? message, int? statusCode) : base(statusCode)
	{
		Message = message;
	}

	public string? Message { get; set; }
}
