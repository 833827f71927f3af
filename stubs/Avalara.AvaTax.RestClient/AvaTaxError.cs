// Local stand-in for the tax service's .NET client (Avalara.AvaTax.RestClient), computing in-process.
// The error the client throws; callers read ex.error.error.message.

using System;
using System.Net;

namespace Avalara.AvaTax.RestClient
{
    public class ErrorInfo : AvaTaxModelBase
    {
        public string code { get; set; }
        public string message { get; set; }
        public string target { get; set; }
    }

    public class ErrorResult : AvaTaxModelBase
    {
        public ErrorInfo error { get; set; }
    }

    public class AvaTaxError : Exception
    {
        public ErrorResult error { get; private set; }
        public HttpStatusCode statusCode { get; private set; }

        public AvaTaxError(ErrorResult error, HttpStatusCode statusCode)
            : base(error != null && error.error != null ? error.error.message : "AvaTax error")
        {
            this.error = error;
            this.statusCode = statusCode;
        }

        /// <summary>
        /// Built in-process here; the real client raises this error from the body of a failed
        /// service response.
        /// </summary>
        internal static AvaTaxError Make(HttpStatusCode status, string code, string message, string target = null)
        {
            return new AvaTaxError(new ErrorResult { error = new ErrorInfo { code = code, message = message, target = target } }, status);
        }
    }
}
