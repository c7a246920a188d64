/*
 * Posts a users query as JSON to a security web service and returns the pending HTTP response
 * task. The base address is read from application settings once, at construction, and joined to a
 * fixed relative path. Each call logs the full target address before posting.
 */
using System;
using System.Configuration;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Security.ClientService.Contracts;
using Dalsalix.Zalvalor.Security.QueryHandlers;
using Dalsalix.AppSuite.DataServiceClient.Contracts;
using Dalsalix.AppSuite.Logger;

namespace Dalsalix.Zalvalor.Security.ClientService
{
    public class SecurityClientService : ISecurityClientService
    {
        private readonly string securityWebServiceBaseUrl;
        private readonly string getUsersByIdsUrl = "SecurityQuery/GetUsers";
        private readonly IECAPLogger zalvalorLogger;
        private readonly IHttpWebClient httpWebClient;

        public SecurityClientService(IHttpWebClient webClient, IECAPLogger zalvalorLogger)
        {
            httpWebClient = webClient;
            this.zalvalorLogger = zalvalorLogger;
            // A missing key gives null here, and null concatenates as empty, so the target would
            // become just the relative path.
            securityWebServiceBaseUrl = ConfigurationManager.AppSettings.Get("SecurityWebServiceBaseUrl");
        }

        public Task<HttpResponseMessage> GetUsers(GetUsersQuery query)
        {
            zalvalorLogger.CreateInfoLog(GetType(), MethodBase.GetCurrentMethod(), String.Format("Going to call {0}", securityWebServiceBaseUrl + getUsersByIdsUrl));
            // The two strings are joined exactly as they are, so any separating slash must already
            // end the configured base value.
            return httpWebClient.PostAsJsonAsync(securityWebServiceBaseUrl + getUsersByIdsUrl, query);
        }
    }
}
