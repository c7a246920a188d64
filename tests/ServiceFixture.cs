/*
 * Starts the security web service in-process once for the whole "Service" collection. It uses a
 * fresh temporary folder for data, keys and the mail and sms outboxes, then logs in as admin.
 * Tests get helpers that post OAuth token forms and JSON queries and commands and wrap each answer
 * in a Reply. Other helpers read the files the service writes: stored collections as JSON arrays,
 * and outbox messages in file-name order. Dispose stops the service and deletes the folder. The
 * assembly attribute turns off parallel test runs, so no two tests use the one service or its
 * files at the same time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Dalsalix.AppSuite.Common;
using Dalsalix.Zalvalor.Security.WebService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalsalix.Zalvalor.Security.Tests
{
    /// <summary>The service as README starts it, on the test host's URL, with fresh data and outbox folders.</summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// TenantId goes into every created user and serves as client_id for refresh grants;
        /// AdminId is queried as the admin's user id.
        /// </summary>
        public const string TenantId = "2b1f6a5e-8c3d-4e7a-9f10-5a6b7c8d9e01";
        public const string AdminId = "0f4d3c2b-1a09-4e8f-b7a6-c5d4e3f2a103";
        private readonly IDisposable service;
        /// <summary>
        /// A single HttpClient carries every request of the fixture.
        /// </summary>
        private readonly HttpClient client = new HttpClient();

        public ServiceFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("n"));
            // Request paths are appended directly to this value, so the configured URL must end
            // with '/'.
            BaseUrl = ConfigurationManager.AppSettings["SecurityWebServiceBaseUrl"];
            // The returned handle stops the service on Dispose. The mail and SMS base URLs are
            // folder paths that Outbox later reads, and CommonSalt is the salt
            // HashedWithTheCommonSaltAlone hashes with.
            service = Program.Start(new NameValueCollection
            {
                { "Url", BaseUrl },
                { "DataFolder", Path.Combine(Folder, "data") },
                { "KeysFolder", Path.Combine(Folder, "keys") },
                { "MailServiceBaseUrl", Path.Combine(Folder, "mail") },
                { "ShortMessageServiceBaseUrl", Path.Combine(Folder, "sms") },
                { "ServiceName", "Security" },
                { "AccessTokenExpireTimeSpanInMinute", "60" },
                { "DeviceTokenExpireInMinutes", "60" },
                { "CommonSalt", "zalvalor-common-salt" }
            });
            // A single admin log-in; every test reuses AdminToken.
            AdminToken = (string)LogIn("admin", "Admin#2026").Body["access_token"];
        }

        public string Folder { get; private set; }
        public string BaseUrl { get; private set; }
        public string AdminToken { get; private set; }

        public Reply Token(params string[] form)
        {
            return TokenFrom("http://localhost", form);
        }

        public Reply TokenFrom(string origin, params string[] form)
        {
            // The arguments alternate name and value. For example, "grant_type", "password",
            // "username", "ada" becomes {grant_type: password, username: ada}; a trailing unpaired
            // element is dropped, and a repeated name makes ToDictionary throw.
            var fields = Enumerable.Range(0, form.Length / 2).ToDictionary(i => form[2 * i], i => form[2 * i + 1]);
            var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "token") { Content = new FormUrlEncodedContent(fields) };
            // A null origin sends the request without an Origin header.
            if (origin != null)
            {
                request.Headers.Add("Origin", origin);
            }
            return Send(request);
        }

        public Reply LogIn(string userName, string password, params string[] form)
        {
            // Extra form pairs are appended after the password-grant fields.
            return Token(new[] { "grant_type", "password", "username", userName, "password", password }.Concat(form).ToArray());
        }

        public string SiteToken()
        {
            // A client_credentials grant with no client id; the access token stands for the site,
            // not a user.
            return (string)Token("grant_type", "client_credentials").Body["access_token"];
        }

        public Reply Query(string name, string token, object body)
        {
            return Post("SecurityQuery/" + name, token, body);
        }

        public Reply Command(string name, string token, object body)
        {
            return Post("SecurityCommand/" + name, token, body);
        }

        public Reply Post(string path, string token, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + path)
            {
                Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json")
            };
            // A null token sends the request without authentication.
            if (token != null)
            {
                request.Headers.Add("Authorization", "Bearer " + token);
            }
            return Send(request);
        }

        /// <summary>The last mail of that purpose to the address, as the mail stand-in wrote it.</summary>
        public JObject Mail(string to, string purpose)
        {
            // The address is lower-cased before comparison with the recipients. Outbox orders
            // messages by file name, so "last" means the highest file name; the result is null
            // when nothing matches.
            return Outbox("mail").LastOrDefault(m => m["To"].Any(t => (string)t == to.ToLower()) && (string)m["Purpose"] == purpose);
        }

        /// <summary>The code in the link of the last mail of that purpose: {page}/{code}/{language}.</summary>
        public string MailCode(string to, string purpose, string link)
        {
            var url = (string)Mail(to, purpose)["DataContext"][link];
            var segments = url.Split('/');
            // For a link ending in "activate/abc123/en-US", the segments end with "activate",
            // "abc123" and "en-US", so index Length-2 gives abc123.
            return segments[segments.Length - 2];
        }

        /// <summary>The six-digit code of the last short message to the number.</summary>
        public string SmsCode(string number)
        {
            // Last throws when no message went to that number.
            var message = Outbox("sms").Last(m => (string)m["DestinationNumber"] == number);
            return ((string)message["MessageText"]).Substring(0, 6);
        }

        /// <summary>The text of a captcha, read from its SVG data URI.</summary>
        public static string CaptchaText(string captchaUri)
        {
            // The data URI carries base64 after its first comma. Decoding it gives the SVG, and
            // the code is the six characters that follow the '>' closing the first text element.
            var svg = Encoding.UTF8.GetString(Convert.FromBase64String(captchaUri.Substring(captchaUri.IndexOf(',') + 1)));
            var text = svg.Substring(svg.IndexOf("<text"));
            return text.Substring(text.IndexOf('>') + 1, 6);
        }

        public JArray Stored(string collection)
        {
            // Each collection is one JSON array file under data. The file is re-read on every
            // call, so the result reflects writes made so far.
            return JArray.Parse(File.ReadAllText(Path.Combine(Folder, "data", collection + ".json")));
        }

        /// <summary>A user that the admin creates and that activates its account with the mailed code; answers its password.</summary>
        public string CreateActiveUser(string userName, object extra = null, string phoneNumber = null, string countryCode = null)
        {
            // The e-mail address is derived from the user name so that MailCode can find the
            // activation mail afterwards.
            var user = JObject.FromObject(new
            {
                ItemId = Guid.NewGuid().ToString(),
                TenantId,
                UserName = userName,
                Password = "Initial#2026",
                Email = userName + "@mail.example",
                FirstName = userName,
                LastName = "tester",
                DisplayName = userName + " Tester",
                RegisteredBy = 1,
                Roles = new[] { "appuser" },
                HostDomain = "localhost",
                Language = "en-US"
            });
            if (extra != null)
            {
                // Replace makes an array in extra, such as Roles, take the place of the default
                // instead of being merged element by element.
                user.Merge(JObject.FromObject(extra), new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
            }
            Assert.Equal(HttpStatusCode.OK, Command("CreateUser", AdminToken, user).Status);
            var code = MailCode(userName + "@mail.example", "AccountActivation", "AccountActivationUrl");
            // Activation uses a site token and sets the password this method returns.
            var activated = Command("ActivateAccount", SiteToken(),
                new { AccountActivationCode = code, NewPassword = "Secret#2026", PhoneNumber = phoneNumber, CountryCode = countryCode });
            Assert.Equal(HttpStatusCode.OK, activated.Status);
            return "Secret#2026";
        }

        /// <summary>Whether the user's stored hash is that of the password with the common salt alone, as every user's would be.</summary>
        public bool HashedWithTheCommonSaltAlone(string userName, string password)
        {
            var stored = (string)Stored("Users").First(u => (string)u["UserName"] == userName)["Password"];
            // Compares the stored hash with a fresh hash of the password using only the configured
            // common salt.
            return stored == new PasswordUtility(null).Hash(password, "zalvalor-common-salt");
        }

        public string UserId(string userName)
        {
            // First throws when no stored user has that name.
            return (string)Stored("Users").First(u => (string)u["UserName"] == userName)["ItemId"];
        }

        private IEnumerable<JObject> Outbox(string kind)
        {
            var folder = Path.Combine(Folder, kind);
            // A kind that has written nothing yet has no folder, which counts as an empty outbox.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder).OrderBy(f => f).Select(f => JObject.Parse(File.ReadAllText(f)))
                : Enumerable.Empty<JObject>();
        }

        private Reply Send(HttpRequestMessage request)
        {
            // Blocks on the async calls so that the test helpers can stay synchronous.
            var response = client.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            // Only text starting with '{' or '[' is parsed; an empty or plain-text body leaves
            // Json null.
            return new Reply { Status = response.StatusCode, Json = text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : null };
        }

        public void Dispose()
        {
            service.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    public class Reply
    {
        public HttpStatusCode Status { get; set; }
        public JToken Json { get; set; }

        public JObject Body
        {
            // Falls back to an empty object, so indexing a missing property of an array or
            // non-JSON reply yields null instead of throwing.
            get { return Json as JObject ?? new JObject(); }
        }

        public string Error
        {
            // Reads the "error" field that token endpoint failures answer, such as invalid_grant.
            get { return (string)Body["error"]; }
        }
    }

    /// <summary>
    /// Binds the "Service" collection name to ServiceFixture, so all classes in that collection
    /// share a single instance.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceTestCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
