/*
 * Builds detailed error bodies holding the message, stack trace, full exception type name and
 * inner exception message, plus an Errors payload. The constructors differ in where the status
 * comes from: a given code, a fixed 500, or the ApiException's own StatusCode.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace RalraTra.Web.Rest.Responses;

public class ApiExceptionDetailResponse : ApiExceptionResponse
{
	public ApiExceptionDetailResponse(Exception? ex, int? statusCode)
		: base(ex?.Message, statusCode)
	{
		Message = ex?.Message;
		StackTrace = ex?.StackTrace;
		ExceptionType = ex?.GetType().FullName;
		InnerMessage = ex?.InnerException?.Message;
	}

	public ApiExceptionDetailResponse(Exception ex)
		: base(ex.Message)
	{
		StatusCode = StatusCodes.Status500InternalServerError;
		Message = ex?.Message;
		StackTrace = ex?.StackTrace;
		ExceptionType = ex?.GetType().FullName;
		InnerMessage = ex?.InnerException?.Message;
	}

	public ApiExceptionDetailResponse(Filters.ApiException ex) :
		base(ex.Message)
	{
		StatusCode = ex.StatusCode;
		Message = ex?.Message;
		StackTrace = ex?.StackTrace;
		ExceptionType = ex?.GetType().FullName;
		InnerMessage = ex?.InnerException?.Message;
	}

	/// <summary>
	/// Branches on runtime type: an Exception fills the detail fields and clears Errors,
	/// ValidationProblemDetails puts its Title in Message and its field errors in Errors, and any
	/// other object, null included, becomes Errors as is.
	/// </summary>
	public ApiExceptionDetailResponse(object? exception, int? statusCode)
		: base(statusCode)
	{
		if (exception is Exception ex)
		{
			Message = ex.Message;
			StackTrace = ex.StackTrace;
			ExceptionType = ex.GetType().FullName;
			InnerMessage = ex.InnerException?.Message;
			Errors = null;

			return;
		}

		if (exception is ValidationProblemDetails validation)
		{
			Message = validation.Title;
			Errors = validation.Errors;
		}
		else
		{
			Errors = exception;
		}
	}

	public object? Errors { get; set; }
	public string? StackTrace { get; set; }
	public string? ExceptionType { get; set; }
	public string? InnerMessage { get; set; }
}
