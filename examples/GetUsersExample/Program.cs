/*
 * Posts a client-credentials grant to the service's token endpoint and, if that is refused, prints
 * the status code and body and stops. Otherwise it wraps the returned access token in an
 * HttpWebClient as a bearer token and asks SecurityClientService for users, printing the status
 * code and body of that reply.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Dalsalix.AppSuite.DataServiceClient.Contracts;
using Dalsalix.AppSuite.Logger;
using Dalsalix.Zalvalor.Security.ClientService;
using Dalsalix.Zalvalor.Security.QueryHandlers;

namespace GetUsersExample
{
    /// <summary>Gets a site token from the running service, then lists its users through SecurityClientService.</summary>
    public static class Program
    {
        public static async Task Main()
        {
            var baseUrl = ConfigurationManager.AppSettings.Get("SecurityWebServiceBaseUrl");
            var tokenRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + "token")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "client_credentials" } })
            };
            tokenRequest.Headers.Add("Origin", "http://localhost");
            var tokenResponse = await new HttpClient().SendAsync(tokenRequest);
            if (!tokenResponse.IsSuccessStatusCode)
            {
                Console.WriteLine("{0} {1}", (int)tokenResponse.StatusCode, await tokenResponse.Content.ReadAsStringAsync());
                return;
            }
            // System.Text.Json turns each value into a JsonElement, so ToString on access_token
            // yields its text; a reply without that key throws at the lookup below.
            var token = await tokenResponse.Content.ReadFromJsonAsync<Dictionary<string, object>>();

            var securityClientService = new SecurityClientService(new HttpWebClient(token["access_token"].ToString()), new ConsoleLogger());
            var response = await securityClientService.GetUsers(new GetUsersQuery { PageLimit = 5 });
            Console.WriteLine("{0} {1}", (int)response.StatusCode, await response.Content.ReadAsStringAsync());
        }
    }
}
