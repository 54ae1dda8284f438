/*
 * Tests ApiService and ApiJsonService end to end against a BlpServer.Server on a free loopback
 * port, serving data.json. xUnit builds a new class instance for each test, so each test starts
 * its own server and Dispose stops it. The job tests compare the merged JSON, the dumped files and
 * which security each message carries. The failure tests check that each unset setting or server
 * state surfaces as an ApiServiceException with its reason, and that failed sessions leave no
 * connection open. The helpers build the request callback and map messages back to securities.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

using Bloomberglp.Blpapi;

using Newtonsoft.Json;

using Xunit;

namespace Bloomberg.ApiService.Tests
{
    /// <summary>
    /// Calls the library as a user would, against the stand-in server serving stubs/BlpServer/data.json.
    /// </summary>
    public class ApiServiceTests : IDisposable
    {
        #region Private fields
        private const string RequestName = "ReferenceDataRequest";
        private const string ReferenceDataUri = "//blp/refdata";
        /// <summary>
        /// SecuritiesIn matches each message against this list by substring, so no name may appear
        /// inside another.
        /// </summary>
        private static readonly string[] Securities = { "IBM US Equity", "MSFT US Equity", "AAPL US Equity" };

        /// <summary>
        /// Port 0 lets the server take a free port, read back through server.Port. The relative
        /// data.json is resolved against the working directory.
        /// </summary>
        private readonly BlpServer.Server server = new BlpServer.Server(0, "data.json");
        #endregion

        public void Dispose()
        {
            server.Dispose();
        }

        #region Jobs
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task GetResponseAsJson_MergesEveryMessageIntoOneObject(bool deliverPartialPayload)
        {
            // Both runs of this theory expect the same merged JSON, whether DeliverPartialPayload
            // is off or on.
            var apiJsonService = new ApiJsonService() { Host = "localhost", Port = server.Port, ServiceUri = ReferenceDataUri, DeliverPartialPayload = deliverPartialPayload };

            var response = await apiJsonService.GetResponseAsJson(RequestName, ReferenceData(Securities[0], Securities[1]));

            // The server answers the two securities as two events, each holding one message. The
            // expected text shows each message's securityData nested under its own name in one
            // array. The Ex-Date values stay literal strings because both stub parsers turn date
            // parsing off. The raw string spans lines only for reading, and Replace removes the
            // newlines before the compact comparison.
            Assert.Equal("""
                {"ReferenceDataResponse":{"securityData":[
                {"securityData":{"security":"IBM US Equity","fieldData":{"PX_LAST":151.25,"VOLUME":4200000,"IS_ACTIVE":true,
                "NAME":"INTL BUSINESS MACHINES CORP","EXCH_CODES":["US","UN"],"DVD_HIST":[{"DVD_HIST":{"Ex-Date":"2026-02-09","Amount":1.68}}]}}},
                {"securityData":{"security":"MSFT US Equity","fieldData":{"PX_LAST":412.5,"VOLUME":18500000,"IS_ACTIVE":true,
                "NAME":"MICROSOFT CORP","EXCH_CODES":["US","UW"],"DVD_HIST":[{"DVD_HIST":{"Ex-Date":"2026-02-19","Amount":0.91}},
                {"DVD_HIST":{"Ex-Date":"2025-11-20","Amount":0.91}}]}}}]}}
                """.Replace("\n", ""),
                response.ToString(Formatting.None));
        }

        [Fact]
        public async Task DumpResponseToFilePath_WritesEachMessageToItsOwnFile()
        {
            // Each message should land in its own file named from the {0} pattern. The same
            // request is then sent through ApiService to get the messages to compare against.
            var directory = Directory.CreateTempSubdirectory().FullName;
            var apiJsonService = new ApiJsonService()
            {
                Host = "localhost",
                Port = server.Port,
                ServiceUri = ReferenceDataUri,
                DumpResponseToFilePath = Path.Combine(directory, "message{0}.txt"),
            };

            await apiJsonService.GetResponseAsJson(RequestName, ReferenceData(Securities[0], Securities[1]));
            var messages = await CreateApiService().GetResponseMessages(RequestName, ReferenceData(Securities[0], Securities[1]));

            // Files are compared in sorted name order against the messages in arrival order, so
            // the numbering put into {0} must sort the same way.
            Assert.Equal(messages.Select(m => m.ToString()),
                         Directory.GetFiles(directory).Order().Select(File.ReadAllText));
            Directory.Delete(directory, true);
        }

        [Fact]
        public async Task GetResponseMessages_GivesEveryMessageOfTheResponse()
        {
            // All three securities go in one request. The server writes one event per security, so
            // three messages should come back in request order.
            var messages = await CreateApiService().GetResponseMessages(RequestName, ReferenceData(Securities));

            Assert.Equal(Securities, SecuritiesIn(messages));
        }

        [Fact]
        public async Task DeliverPartialPayload_GivesOneBatchAtATime()
        {
            var apiService = CreateApiService();
            apiService.DeliverPartialPayload = true;

            // With DeliverPartialPayload on, the first task completes with the first
            // PARTIAL_RESPONSE event. Its AsyncState is then the handle passed to
            // GetMoreResponseMessages for the rest.
            var firstBatch = apiService.GetResponseMessages(RequestName, ReferenceData(Securities[0], Securities[1]));

            Assert.Equal(new[] { Securities[0] }, SecuritiesIn(await firstBatch));
            Assert.Equal(new[] { Securities[1] }, SecuritiesIn(await apiService.GetMoreResponseMessages(firstBatch.AsyncState)));
            // Once the RESPONSE event has been delivered, a further call is expected to give no
            // messages.
            Assert.Empty(await apiService.GetMoreResponseMessages(firstBatch.AsyncState));
        }
        #endregion

        #region Failures
        [Fact]
        public void Settings_AreCheckedBeforeASessionOpens()
        {
            // Each entry leaves exactly one of Host, Port and ServiceUri unset and names the
            // message expected for it.
            var unsetSettings = new (ApiService, string)[]
            {
                (new ApiService() { Port = server.Port, ServiceUri = ReferenceDataUri }, "Host is not set."),
                (new ApiService() { Host = "localhost", ServiceUri = ReferenceDataUri }, "Port is not set."),
                (new ApiService() { Host = "localhost", Port = server.Port }, "ServiceUri is not set."),
            };

            foreach (var (apiService, message) in unsetSettings)
            {
                // Assert.Throws takes an Action and never awaits the returned task, so the
                // settings check must throw from GetResponseMessages itself.
                var exception = AssertReason(ApiServiceExceptionReasonEnum.Uninitialized, () => apiService.GetResponseMessages(RequestName));
                Assert.Equal(message, exception.Message);
            }

            // A whitespace-only request name must also be rejected synchronously, as
            // ArgumentNullException.
            Action blankRequestName = () => CreateApiService().GetResponseMessages(" ");
            Assert.Throws<ArgumentNullException>(blankRequestName);
        }

        [Fact]
        public async Task Failures_CarryTheirReason()
        {
            var apiService = CreateApiService();
            // An object that did not come from a GetResponseMessages task is expected to be
            // rejected as InternalError.
            AssertReason(ApiServiceExceptionReasonEnum.InternalError, () => apiService.GetMoreResponseMessages(new object()));

            // With no securities, the server's loop writes no event at all, so the stub's 5-second
            // wait yields TIMEOUT. This failure comes through the task rather than the call, hence
            // ThrowsAsync.
            var noSecurities = apiService.GetResponseMessages(RequestName, ReferenceData());
            var timeout = await Assert.ThrowsAsync<ApiServiceException>(() => noSecurities);
            Assert.Equal(ApiServiceExceptionReasonEnum.ServiceTimeout, timeout.ApiServiceExceptionReason);
            // A count of zero shows that the timed-out session's connection was closed.
            Assert.Equal(0, OpenConnections());

            // The server answers "opened" false for a service missing from its data. This test
            // relies on that for //blp/mktdata.
            apiService.ServiceUri = "//blp/mktdata";
            AssertReason(ApiServiceExceptionReasonEnum.OpenServiceFailed, () => apiService.GetResponseMessages(RequestName));
            Assert.Equal(0, OpenConnections());

            // With the listener stopped, the TCP connect fails and Session.Start returns false,
            // which must map to StartSessionFailed.
            server.Dispose();
            AssertReason(ApiServiceExceptionReasonEnum.StartSessionFailed, () => apiService.GetResponseMessages(RequestName));
        }
        #endregion

        #region Helpers
        private ApiService CreateApiService()
        {
            return new ApiService() { Host = "localhost", Port = server.Port, ServiceUri = ReferenceDataUri };
        }

        /// <summary>
        /// Builds the request callback: the given securities plus six fields whose values are a
        /// float, an integer, a bool, a string, a string array and an array of objects.
        /// </summary>
        private static Action<Request> ReferenceData(params string[] securities)
        {
            return request =>
            {
                foreach (var security in securities)
                {
                    request.Append("securities", security);
                }

                foreach (var field in new[] { "PX_LAST", "VOLUME", "IS_ACTIVE", "NAME", "EXCH_CODES", "DVD_HIST" })
                {
                    request.Append("fields", field);
                }
            };
        }

        /// <summary>
        /// Single throws when no known security, or more than one, appears in a message's text,
        /// which fails the test.
        /// </summary>
        private static IEnumerable<string> SecuritiesIn(IEnumerable<Message> messages)
        {
            return messages.Select(m => Securities.Single(security => m.ToString().Contains(security)));
        }

        /// <summary>
        /// Counts the client connections to the server that are still open, one for each session not stopped.
        /// </summary>
        private int OpenConnections()
        {
            // Counts from the client side only: the server's accepted sockets have its port as the
            // local end, so they never match RemoteEndPoint.
            return IPGlobalProperties.GetIPGlobalProperties()
                                     .GetActiveTcpConnections()
                                     .Count(connection => (connection.RemoteEndPoint.Port == server.Port) &&
                                                          (connection.State == TcpState.Established));
        }

        /// <summary>
        /// Runs the action synchronously, fails unless it throws an ApiServiceException with this
        /// reason, and returns the exception for further checks.
        /// </summary>
        private static ApiServiceException AssertReason(ApiServiceExceptionReasonEnum reason, Action action)
        {
            var exception = Assert.Throws<ApiServiceException>(action);
            Assert.Equal(reason, exception.ApiServiceExceptionReason);
            return exception;
        }
        #endregion
    }
}
