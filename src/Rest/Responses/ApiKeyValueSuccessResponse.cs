using RalraTra.Primitives.Types.Models;

namespace RalraTra.Web.Rest.Responses;

public class ApiKeyValueSuccessResponse<T> : ApiSuccessResponse<KeyValuePair<T>>
{
	public ApiKeyValueSuccessResponse(KeyValuePair<T>? content = null) : base(content)
	{
		Content = content is null ? null : content;
		StatusCode = 200;
	}

	public ApiKeyValueSuccessResponse(int statusCode = 200, KeyValuePair<T>? content = null) : base(content, statusCode)
	{
		Content = content is null ? null : content;
		StatusCode = statusCode;
	}
}
