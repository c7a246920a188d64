// Stand-in for AppSuite's common, logger, row-level security and data-service-client libraries (Dalsalix.AppSuite.*).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Dalsalix.AppSuite.Common
{
    public enum RegisteredBy
    {
        AdminCommand = 1,
        SelfSignUp = 2,
        SocialLogIn = 3
    }

    public interface IPasswordUtility
    {
        string GetSalt(string saltName);
        string Hash(string password, string salt);
    }

    public class PasswordUtility : IPasswordUtility
    {
        private readonly NameValueCollection appSettings;

        public PasswordUtility(NameValueCollection appSettings)
        {
            this.appSettings = appSettings;
        }

        public string GetSalt(string saltName)
        {
            return appSettings[saltName];
        }

        public string Hash(string password, string salt)
        {
            var hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty), Encoding.UTF8.GetBytes(salt),
                10000, HashAlgorithmName.SHA256, 32);
            return Convert.ToBase64String(hash);
        }
    }

    public interface IMailClient
    {
    }

    public class MailClient : IMailClient
    {
    }
}

namespace Dalsalix.AppSuite.Logger
{
    public interface IECAPLogger
    {
        void CreateInfoLog(Type type, MethodBase method, string message);
        void CreateExceptionLog(Type type, MethodBase method, Dictionary<string, object> data, Exception exception);
    }

    public class ConsoleLogger : IECAPLogger
    {
        public void CreateInfoLog(Type type, MethodBase method, string message)
        {
            Console.WriteLine("INFO {0}.{1}: {2}", type.Name, method == null ? string.Empty : method.Name, message);
        }

        public void CreateExceptionLog(Type type, MethodBase method, Dictionary<string, object> data, Exception exception)
        {
            Console.Error.WriteLine("ERROR {0}.{1}: {2}", type.Name, method == null ? string.Empty : method.Name, exception.Message);
        }
    }
}

namespace Dalsalix.AppSuite.RowLevelSecurity.Contracts
{
    public class EntityDefaultPermissionSettings
    {
        public string EntityName { get; set; }
        public string[] IdsAllowedToRead { get; set; }
        public string[] IdsAllowedToWrite { get; set; }
        public string[] IdsAllowedToUpdate { get; set; }
        public string[] IdsAllowedToDelete { get; set; }
        public string[] RolesAllowedToRead { get; set; }
        public string[] RolesAllowedToWrite { get; set; }
        public string[] RolesAllowedToUpdate { get; set; }
        public string[] RolesAllowedToDelete { get; set; }
    }

    public interface IRowLevelSecurityRepository
    {
        EntityDefaultPermissionSettings GetSettings(string entityName);
    }

    public interface IRowLevelSecurityHandler
    {
    }

    public class RowLevelSecurityHandler : IRowLevelSecurityHandler
    {
    }
}

namespace Dalsalix.AppSuite.DataServiceClient.Contracts
{
    public interface IHttpWebClient
    {
        Task<HttpResponseMessage> PostAsJsonAsync<T>(string url, T value);
    }

    public class HttpWebClient : IHttpWebClient
    {
        private readonly HttpClient httpClient = new HttpClient();

        public HttpWebClient(string accessToken)
        {
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        public Task<HttpResponseMessage> PostAsJsonAsync<T>(string url, T value)
        {
            return httpClient.PostAsJsonAsync(url, value);
        }
    }
}
