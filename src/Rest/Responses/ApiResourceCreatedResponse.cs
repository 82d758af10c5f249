namespace RalraTra.Web.Rest.Responses
{
    /// <summary>
    /// Typed envelope for a newly created resource; the status defaults to 201 rather than the base
    /// 200.
    /// </summary>
    public class ApiResourceCreatedResponse<T> : ApiSuccessResponse<T> where T : class
    {
        public ApiResourceCreatedResponse(T content) : base(content)
        {
            Content = content ?? default;
            StatusCode = 201;
        }

        public ApiResourceCreatedResponse(T content = null, int statusCode = 201) : base(content, statusCode)
        {
            Content = content ?? default;
            StatusCode = statusCode;
        }
    }

    /// <summary>
    /// Untyped variant for created results whose type is only known at run time, such as filter
    /// output.
    /// </summary>
    public class ApiResourceCreatedResponse : ApiResponse
    {
        public object Content { get; set; }

        public ApiResourceCreatedResponse(object content)
        {
            Content = content ?? null;
            StatusCode = 201;
        }

        public ApiResourceCreatedResponse(object content = null, int? statusCode = 201)
        {
            Content = content ?? null;
            StatusCode = statusCode;
        }
    }
}
