/*
 * Sends one reference-data request to the //blp/refdata service at the given host and port, and
 * prints the response merged into JSON. The request callback fills the request's securities and
 * fields arrays. A failure whose innermost exception is an ApiServiceException is printed as its
 * reason and message instead.
 */
using System;
using System.Linq;

namespace Bloomberg.ApiService.Example
{
    public static class Program
    {
        /// <summary>
        /// Arguments: host, port, comma-separated fields, then the securities. Prints the response
        /// as JSON, or the failure's reason and message with exit code 1.
        /// </summary>
        public static int Main(string[] args)
        {
            var apiJsonService = new ApiJsonService()
            {
                Host = args[0],
                Port = int.Parse(args[1]),
                ServiceUri = "//blp/refdata",
            };

            try
            {
                var response = apiJsonService.GetResponseAsJson("ReferenceDataRequest", request =>
                {
                    foreach (var security in args.Skip(3))
                    {
                        request.Append("securities", security);
                    }

                    // The fields arrive as one comma-separated argument, so "PX_LAST,VOLUME"
                    // appends two fields.
                    foreach (var field in args[2].Split(','))
                    {
                        request.Append("fields", field);
                    }
                });

                // Result blocks until the request completes and wraps a failure in an
                // AggregateException, so the filter below matches on GetBaseException.
                Console.WriteLine(response.Result);
                return 0;
            }
            catch (Exception exception) when (exception.GetBaseException() is ApiServiceException apiServiceException)
            {
                Console.WriteLine($"{apiServiceException.ApiServiceExceptionReason}: {apiServiceException.Message}");
                return 1;
            }
        }
    }
}
