/*
 * Contract for sending a request and reading its reply messages in batches. In ApiService,
 * GetMoreResponseMessages takes the AsyncState of the task that GetResponseMessages returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Bloomberglp.Blpapi;


namespace Bloomberg.ApiService
{
    public interface IApiService
    {
        string Host { get; set; }
        int Port { get; set; }
        string ServiceUri { get; set; }

        bool DeliverPartialPayload { get; set; }


        Task<IEnumerable<Message>> GetResponseMessages(string requestName, Action<Bloomberglp.Blpapi.Request> requestInitializer = null);

        Task<IEnumerable<Message>> GetMoreResponseMessages(object asyncStateObj);
    }
}
