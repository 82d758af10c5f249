using System;

namespace RalraTra.Web.Rest.Responses
{
    public class ApiResponse
    {
        /// <summary>
        /// Rebuilds the local time field by field, which keeps everything down to milliseconds and
        /// drops the sub-millisecond ticks.
        /// </summary>
        public ApiResponse()
        {
            TimeStamp = new DateTime(
                DateTime.Now.Year,
                DateTime.Now.Month,
                DateTime.Now.Day,
                DateTime.Now.Hour,
                DateTime.Now.Minute,
                DateTime.Now.Second,
                DateTime.Now.Millisecond
            );
        }

        public ApiResponse(int? statusCode) : this()
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Nullable, so a response may carry no status; the filters treat a missing status as 200.
        /// </summary>
        public int? StatusCode { get; set; }

        public DateTime TimeStamp { get; set; }
    }

	public class ApiResponse<T> : ApiResponse
    {
		public T Content { get; set; }
	}
}
