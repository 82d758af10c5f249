using RalraTra.Primitives.Types.Models;

namespace RalraTra.Web.Rest.Responses
{
    /// <summary>
    /// Envelope for a single name-value result; passes the content straight through to the generic
    /// success envelope.
    /// </summary>
    public class ApiNameValueSuccessResponse<T> : ApiSuccessResponse<NameValuePair<T>>
    {
        public ApiNameValueSuccessResponse(NameValuePair<T> content = null) : base(content)
        {
            Content = content ?? null;
            StatusCode = 200;
        }
        public ApiNameValueSuccessResponse(NameValuePair<T> content = null, int statusCode = 200) : base(content, statusCode)
        {
            Content = content ?? null;
            StatusCode = statusCode;
        }
    }
}
