/*
 * Defines the exception thrown by ApiService and ApiJsonService, tagged with a reason from the
 * enum. Constructors that take no reason leave it at the enum's default, Uninitialized, so a
 * reason must be passed to tell those failures apart.
 */
using System;

namespace Bloomberg.ApiService
{
    public enum ApiServiceExceptionReasonEnum
    {
        Uninitialized,
        StartSessionFailed,
        OpenServiceFailed,
        InternalError,
        ServiceTimeout
    }

    public class ApiServiceException : System.Exception
    {
        public ApiServiceException()
        {
        }

        public ApiServiceException(ApiServiceExceptionReasonEnum reason)
        {
            ApiServiceExceptionReason = reason;
        }

        public ApiServiceException(string msg) :
            base(msg)
        {
        }

        public ApiServiceException(ApiServiceExceptionReasonEnum reason, string msg) :
            base(msg)
        {
            ApiServiceExceptionReason = reason;
        }

        public ApiServiceExceptionReasonEnum ApiServiceExceptionReason { get; set; }
    }
}
