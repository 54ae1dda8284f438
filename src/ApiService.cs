/*
 * Opens a Bloomberg API session, sends one named request and reads the reply's messages from the
 * session's event queue. GetResponseMessages checks the settings, then PrivateSend starts the
 * session, opens the service, sends the request and hands a state object to RunEventLoop on a
 * task. That state is the task's AsyncState, which GetMoreResponseMessages takes back to keep
 * reading the same session. The state's Session and IsDone flag are shared by these calls, and
 * once IsDone is set the session is stopped and later calls return an empty batch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Bloomberglp.Blpapi;

namespace Bloomberg.ApiService
{
    public class ApiService : IApiService
    {
        #region Public properties
        public string Host { get; set; }
        public int Port { get; set; } = -1;
        public string ServiceUri { get; set; }

        public bool DeliverPartialPayload { get; set; }
        #endregion

        #region Public methods
        /// <summary>
        /// Settings are checked before any session exists, so these errors are thrown from the call
        /// itself rather than through the task.
        /// </summary>
        public Task<IEnumerable<Message>> GetResponseMessages(string requestName, Action<Bloomberglp.Blpapi.Request> requestInitializer = null)
        {
            if (String.IsNullOrWhiteSpace(requestName))
            {
                throw new ArgumentNullException(nameof(requestName));
            }

            if (String.IsNullOrWhiteSpace(Host))
            {
                throw new ApiServiceException(ApiServiceExceptionReasonEnum.Uninitialized,
                                              "Host is not set.");
            }

            // Port defaults to -1, which marks it unset; 0 and above pass.
            if (Port < 0)
            {
                throw new ApiServiceException(ApiServiceExceptionReasonEnum.Uninitialized,
                                              "Port is not set.");
            }

            if (String.IsNullOrWhiteSpace(ServiceUri))
            {
                throw new ApiServiceException(ApiServiceExceptionReasonEnum.Uninitialized,
                                              "ServiceUri is not set.");
            }

            return PrivateSend(requestName,
                               requestInitializer);
        }

        public Task<IEnumerable<Message>> GetMoreResponseMessages(object asyncStateObj)
        {
            var asyncState = asyncStateObj as FbApiServiceAsyncState;

            if (asyncState == null)
            {
                throw new ApiServiceException(
                    ApiServiceExceptionReasonEnum.InternalError,
                    "GetMoreResponseMessages asyncState parameter is null or the the wrong type.");
            }

            return Task.Factory.StartNew(RunEventLoop,
                                         asyncState);
        }
        #endregion

        #region Private methods
        private Task<IEnumerable<Message>> PrivateSend(string requestName, Action<Bloomberglp.Blpapi.Request> requestInitializer = null)
        {
            var session = new Session(new SessionOptions()
            {
                ServerHost = Host,
                ServerPort = Port,
            });

            if (!session.Start())
            {
                throw new ApiServiceException(
                    ApiServiceExceptionReasonEnum.StartSessionFailed,
                    "Failed to start session.");
            }

            var correlationId = new CorrelationID();

            // A started session is stopped when the request cannot be sent.
            try
            {
                if (!session.OpenService(ServiceUri))
                {
                    throw new ApiServiceException(
                        ApiServiceExceptionReasonEnum.OpenServiceFailed,
                        $"Failed to open service '{ServiceUri ?? "NULL"}'.");
                }

                var request = session.GetService(ServiceUri)
                                     .CreateRequest(requestName);

                if (requestInitializer != null)
                {
                    // The initializer runs before sending, so it is where request fields are
                    // filled. An exception from it is caught below and stops the session.
                    requestInitializer(request);
                }

                session.SendRequest(request, correlationId);
            }
            catch
            {
                session.Stop();
                throw;
            }

            // The session stays open after this point. Only RunEventLoop stops it, once the
            // response ends, times out, terminates or yields an empty batch.
            return Task.Factory.StartNew(RunEventLoop,
                                         new FbApiServiceAsyncState()
                                         {
                                             Session = session,
                                             CorrelationId = correlationId,
                                             IsDone = false,
                                         });
        }

        /// <summary>
        /// Blocks on NextEvent until a batch is ready. With partial delivery off, partial responses
        /// are only collected and the loop runs to the final RESPONSE; with it on, each
        /// PARTIAL_RESPONSE returns its messages. For events PARTIAL, PARTIAL, RESPONSE with
        /// partial delivery on, calls return the first partial, the second partial, then the final
        /// messages with the session stopped, and a fourth call returns an empty batch.
        /// </summary>
        private IEnumerable<Message> RunEventLoop(object asyncStateObj)
        {
            var asyncState = asyncStateObj as FbApiServiceAsyncState;

            if (asyncState == null)
            {
                throw new ApiServiceException(ApiServiceExceptionReasonEnum.InternalError,
                                              "RunEventLoop asyncState parameter is null or the the wrong type.");
            }

            // This empty batch is the signal that ends the caller's partial-batch loop.
            if (asyncState.IsDone)
            {
                return (new Message[0]).AsEnumerable();
            }

            var messagesList = new List<Message>();

            bool wantToQuit = false;

            do
            {
                var evt = asyncState.Session.NextEvent();

                switch (evt.Type)
                {
                    case Event.EventType.PARTIAL_RESPONSE:
                        messagesList.AddRange(evt);
                        wantToQuit = DeliverPartialPayload;
                        break;
                    case Event.EventType.RESPONSE:
                        messagesList.AddRange(evt);
                        wantToQuit = asyncState.IsDone = true;
                        break;
                    case Event.EventType.TIMEOUT:
                        // IsDone is set and the session stopped before the throw so no later call
                        // reads from this session.
                        wantToQuit = asyncState.IsDone = true;
                        asyncState.Session.Stop();
                        throw new ApiServiceException(
                            ApiServiceExceptionReasonEnum.ServiceTimeout,
                            "Service timed out.");
                    // Other events, such as session or service status, are skipped, except that a
                    // SessionTerminated status ends the reply with whatever was collected.
                    default:
                        foreach (var msg in evt)
                        {
                            if ((evt.Type == Event.EventType.SESSION_STATUS) &&
                                (msg.MessageType.ToString().Equals("SessionTerminated")))
                            {
                                wantToQuit = asyncState.IsDone = true;
                            }
                        }
                        break;
                }
            } while (!wantToQuit);

            // An empty batch also ends the reply, since the caller stops asking on one. This
            // covers, for example, a PARTIAL_RESPONSE carrying no messages.
            if (!messagesList.Any() ||
                asyncState.IsDone)
            {
                asyncState.IsDone = true;
                asyncState.Session.Stop();
            }

            return messagesList.AsEnumerable();
        }
        #endregion

        #region Internal classes
        /// <summary>
        /// Carried between RunEventLoop calls as the task's AsyncState. Callers hold it only as
        /// object and pass it back unchanged.
        /// </summary>
        class FbApiServiceAsyncState
        {
            public Session Session { get; set; }
            public CorrelationID CorrelationId { get; set; }
            public bool IsDone { get; set; }
        }
        #endregion Internal classes
    }
}
