namespace RalraTra.Web.Rest.Responses;

public class ApiExceptionResponse : ApiResponse
{
	public ApiExceptionResponse()
		: base()
	{
		StatusCode = 400;
	}
	public ApiExceptionResponse(string? message) : base()
	{
		StatusCode = 400;
		Message = message;
	}
	public ApiExceptionResponse(int? statusCode) : base(statusCode) { }
	public ApiExceptionResponse(string? message, int? statusCode) : base(statusCode)
	{
		Message = message;
	}

	public string? Message { get; set; }
}
