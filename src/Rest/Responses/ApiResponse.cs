/*
 * Base response envelope with an optional status code and a local-time creation timestamp; the
 * generic form adds typed content.
 */
using System;

namespace RalraTra.Web.Rest.Responses
{
    public class ApiResponse
    {
        public ApiResponse()
        {
            // Rebuilding the time from its parts drops ticks below one millisecond, and the new
            // DateTime has Kind Unspecified, not Local.
            var now = DateTime.Now;
            TimeStamp = new DateTime(
                now.Year,
                now.Month,
                now.Day,
                now.Hour,
                now.Minute,
                now.Second,
                now.Millisecond
            );
        }

        public ApiResponse(int? statusCode) : this()
        {
            StatusCode = statusCode;
        }

        public int? StatusCode { get; set; }

        public DateTime TimeStamp { get; set; }
    }

	public class ApiResponse<T> : ApiResponse
    {
		public T Content { get; set; }
	}
}
