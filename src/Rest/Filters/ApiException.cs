/*
 * Exception type that carries an HTTP status code, message, detail and stack trace as settable
 * properties, with status 500 unless a constructor sets another code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.Json.Serialization;

namespace RalraTra.Web.Rest.Filters
{
    public class ApiException : Exception
    {
        public ApiException() {
            StatusCode = StatusCodes.Status500InternalServerError;
        }

        /// <summary>
        /// Copies message, stack trace, source and help link from the wrapped exception into this
        /// instance, and keeps the wrapped exception as the inner exception.
        /// </summary>
        public ApiException(Exception ex) : base(ex.Message, ex)
        {
            StatusCode = StatusCodes.Status500InternalServerError;
            Message = ex.Message;
            StackTrace = ex.StackTrace;
            Source = ex.Source;
            HelpLink = ex.HelpLink;
        }
        public ApiException(string message) {
            StatusCode = StatusCodes.Status500InternalServerError;
            Message = message;
        }
        public ApiException(string message, int statusCode) : this(message) {
            StatusCode = statusCode;
        }
        public ApiException(string message, string stackTrace) : this(message) {
            StackTrace = stackTrace;
        }

        /// <summary>
        /// Detail takes the first error message of the first entry, in enumeration order, that has
        /// errors. For example, entries Name with no errors and Age with "must be positive" give
        /// "must be positive"; with no errors a fixed text is used.
        /// </summary>
        public ApiException(ModelStateDictionary modelState) : this("Invalid parameters")
        {
            Detail = (modelState.FirstOrDefault(x => x.Value != null && x.Value.Errors.Any()).Value)?.Errors
                .FirstOrDefault()?.ErrorMessage ?? "An unknown validation error occurred.";
        }

        public string Message { get; set; }
        public string Detail { get; set; }
        public int StatusCode { get; set; }

        /// <summary>
        /// Omitted from JSON output when null, which is the case after the parameterless and
        /// message-only constructors.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [DefaultValue("")]
        public string StackTrace { get; set; }
    }
}
