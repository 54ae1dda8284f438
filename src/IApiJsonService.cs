using System;
using System.Threading.Tasks;

using Bloomberglp.Blpapi;

using Newtonsoft.Json.Linq;


namespace Bloomberg.ApiService
{
    /// <summary>
    /// JSON-producing front end; the settings are copied into a fresh IApiService on every request.
    /// </summary>
    public interface IApiJsonService
    {
        #region Public Properties
        string Host { get; set; }
        int Port { get; set; }
        string ServiceUri { get; set; }
        bool DeliverPartialPayload { get; set; }
        string DumpResponseToFilePath { get; set; }
        #endregion        
        #region Public Methods
        /// <summary>
        /// Returns one JObject built from all the messages of the response, every partial batch included.
        /// </summary>
        Task<JObject> GetResponseAsJson(string requestName, Action<Bloomberglp.Blpapi.Request> requestInitializer = null);
        #endregion        
    }
}
