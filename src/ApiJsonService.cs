/*
 * Fetches a request's reply through a newly built ApiService and turns all of its messages into
 * one JObject. The connection settings are copied into a new ApiService on each call. The messages
 * are gathered synchronously, batch after batch when partial delivery is on, and only the
 * conversion by ApiResponseConverter runs as the returned task. The partial-batch loop relies on
 * the ApiService state carried in the first task's AsyncState.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Bloomberglp.Blpapi;

namespace Bloomberg.ApiService
{
    public class ApiJsonService : IApiJsonService
    {
        #region Public properties
        public string Host { get; set; }
        public int Port { get; set; } = -1;
        public string ServiceUri { get; set; }
        public bool DeliverPartialPayload { get; set; }
        public string DumpResponseToFilePath { get; set; }
        #endregion

        #region Public methods
        public Task<JObject> GetResponseAsJson(string requestName, Action<Bloomberglp.Blpapi.Request> requestInitializer = null)
        {
            IApiService apiService = new ApiService()
            {
                Host = Host,
                Port = Port,
                ServiceUri = ServiceUri,
                DeliverPartialPayload = DeliverPartialPayload,
            };

            var firstBatch = apiService.GetResponseMessages(requestName, requestInitializer);
            // Result blocks until the first batch arrives. A failure inside that task surfaces
            // here wrapped in an AggregateException, while settings and session-start errors are
            // thrown directly by the call above.
            var messages = firstBatch.Result;

            // With partial delivery on, later batches are read until an empty one, so the whole
            // response is merged and its session stopped.
            var batch = messages;
            while (DeliverPartialPayload && batch.Any())
            {
                // The first task's AsyncState holds the open session, so each call keeps reading
                // the same response. Concat only chains the batches, which are enumerated later by
                // the converter.
                batch = apiService.GetMoreResponseMessages(firstBatch.AsyncState).Result;
                messages = messages.Concat(batch);
            }

            return Task.Factory.StartNew(GetJsonObjectFromMessages,
                                         messages);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Takes object because it is the state argument of Task.Factory.StartNew. Anything that is
        /// not a message sequence faults the task with an InternalError.
        /// </summary>
        private JObject GetJsonObjectFromMessages(object messagesObj)
        {
            var messages = messagesObj as System.Collections.Generic.IEnumerable<Message>;
            if (messages == null)
            {
                throw new ApiServiceException(
                    ApiServiceExceptionReasonEnum.InternalError,
                    "GetJsonObjectFromMessages parameter is the wrong type.");
            }

            var apiJsonConverter = new ApiResponseConverter()
            {
                DumpResponseToFilePath = DumpResponseToFilePath,
            };

            apiJsonConverter.ProcessMessages(messages);

            return apiJsonConverter.ResponseJObject;
        }
        #endregion Private methods
    }
}
