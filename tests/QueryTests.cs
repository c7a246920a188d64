/*
 * Exercises the service's query endpoints over HTTP through the shared ServiceFixture. Each test
 * creates users or logs in through the fixture, posts a named query with an admin, user or
 * client-credentials token, and asserts on the parsed JSON body. All tests in the "Service"
 * collection share one running service and one data folder, so users created here stay visible to
 * later tests. For that reason each test uses its own user names and filters or bounds its counts.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using Dalsalix.AppSuite.DataServiceClient.Contracts;
using Dalsalix.AppSuite.Logger;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.ClientService;
using Dalsalix.Zalvalor.Security.QueryHandlers;

namespace Dalsalix.Zalvalor.Security.Tests
{
    /// <summary>
    /// Joining the "Service" collection makes xUnit pass the single ServiceFixture instance to the
    /// constructor instead of starting a new service per class.
    /// </summary>
    [Collection("Service")]
    public class QueryTests
    {
        private readonly ServiceFixture service;

        public QueryTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void LoggedInUserIsAnsweredWithNamesRolesAndPhone()
        {
            // The anonymous object is merged into the default user, so PhoneNumber travels with
            // the CreateUser request; the return value is the password set at activation.
            var password = service.CreateActiveUser("viewer", new { PhoneNumber = "+4915100000001" });
            var token = (string)service.LogIn("viewer", password).Body["access_token"];

            // IsLoggedIn echoes NextUrl back and reports the display name, which CreateActiveUser
            // builds as the user name followed by " Tester".
            var isLoggedIn = service.Query("IsLoggedIn", token, new { NextUrl = "/home" }).Body;
            var loggedInUser = service.Query("GetLoggedInUser", token, new { }).Body;

            Assert.Equal("/home", (string)isLoggedIn["NextUrl"]);
            Assert.Equal("viewer Tester", (string)isLoggedIn["DisplayName"]);
            Assert.Equal("+4915100000001", (string)loggedInUser["PhoneNumber"]);
            // Assert.Equal compares in order: the assigned "appuser" comes first and "anonymous"
            // follows it without having been requested.
            Assert.Equal(new[] { "appuser", "anonymous" }, loggedInUser["Roles"].ToObject<string[]>());
            Assert.False((bool)loggedInUser["FirstTimeLogIn"]);
            // A client-credentials token has no user behind it, so GetLoggedInUser answers a
            // LogInError object with code 420 instead of user data.
            Assert.Equal(420, (int)service.Query("GetLoggedInUser", service.SiteToken(), new { }).Body["LogInError"]["Code"]);
        }

        [Fact]
        public void GetUsersPagesOrdersAndFilters()
        {
            foreach (var name in new[] { "pagea", "pageb", "pagec" })
            {
                service.CreateActiveUser(name);
            }
            // An empty query lists users newest first, so the three users just created lead in
            // reverse creation order.
            Assert.Equal(new[] { "pagec", "pageb", "pagea" }, service.Query("GetUsers", service.AdminToken, new { }).Body["Users"].Take(3).Select(u => (string)u["UserName"]));
            // PageNumber is zero-based. Ascending, the matches are pagea, pageb, pagec; with
            // PageLimit 2, page 1 starts at the third item and holds only pagec.
            var query = new GetUsersQuery { OrderBy = "UserName", SortOrder = SortOrder.Ascending, PageLimit = 2, PageNumber = 1 };
            // The filter value "PAGE" matches the lower-case names, so the search ignores case.
            // TotalCount counts all 3 matches, not just the page.
            query.SearchFilters.Add("UserName", "PAGE");

            var page = service.Query("GetUsers", service.AdminToken, query).Body;
            Assert.Equal(3, (int)page["TotalCount"]);
            Assert.Equal(new[] { "pagec" }, page["Users"].Select(u => (string)u["UserName"]));

            // The same query object is reused, so the UserName filter still applies. Descending
            // page 0 with limit 2 is pagec, pageb.
            query.SortOrder = SortOrder.Descending;
            query.PageNumber = 0;
            Assert.Equal(new[] { "pagec", "pageb" }, service.Query("GetUsers", service.AdminToken, query).Body["Users"].Select(u => (string)u["UserName"]));

            // The Roles filter applies together with the UserName filter; none of these users
            // holds manager, so the total drops to 0.
            query.SearchFilters.Add("Roles", "manager");
            Assert.Equal(0, (int)service.Query("GetUsers", service.AdminToken, query).Body["TotalCount"]);
            // An unrecognised filter key is answered with an error message naming the key, rather
            // than being ignored.
            query.SearchFilters.Add("Unknown", "x");
            Assert.Equal(new[] { "Unknown search filter Unknown" }, service.Query("GetUsers", service.AdminToken, query).Body["ErrorMessages"].ToObject<string[]>());
        }

        [Fact]
        public void UserByIdIsFoundOrAnsweredWithAnError()
        {
            var user = service.Query("GetUserById", service.AdminToken, new { UserId = ServiceFixture.AdminId }).Body;
            var missing = service.Query("GetUserById", service.AdminToken, new { UserId = "unknown" }).Body;

            Assert.Equal("admin", (string)user["User"]["UserName"]);
            // Assert.Null passes only when the property is absent, because a JSON null would come
            // back as a JValue; the password is left out of the answer.
            Assert.Null(user["User"]["Password"]);
            // For an unknown id the User property is present with a JSON null value, hence the
            // type check instead of Assert.Null.
            Assert.Equal(JTokenType.Null, missing["User"].Type);
            Assert.Equal(new[] { "User not found" }, missing["ErrorMessages"].ToObject<string[]>());
        }

        [Fact]
        public void EmailIsAvailableUntilAUserHasIt()
        {
            // A client-credentials token is enough to ask. An address held by an existing user is
            // reported unavailable.
            Assert.False((bool)service.Query("EmailAvailable", service.SiteToken(), new { Email = "Admin@Zalvalor.example" }).Body["IsAvailable"]);
            Assert.True((bool)service.Query("EmailAvailable", service.SiteToken(), new { Email = "free@mail.example" }).Body["IsAvailable"]);
        }

        [Fact]
        public void LogOutAllEndsEveryRefreshTokenOfTheCaller()
        {
            var password = service.CreateActiveUser("leaver");
            // Two log-ins give the same user two separate refresh tokens.
            var first = service.LogIn("leaver", password);
            var second = service.LogIn("leaver", password);

            // LogOutAll is called with only the second log-in's access token, but it must end both
            // sessions.
            Assert.True((bool)service.Query("LogOutAll", (string)second.Body["access_token"], new { }).Body["Status"]);

            foreach (var logIn in new[] { first, second })
            {
                // Refreshing with either token afterwards fails with invalid_grant; the tenant id
                // is sent as client_id with the refresh grant.
                Assert.Equal("invalid_grant", service.Token("grant_type", "refresh_token", "refresh_token", (string)logIn.Body["refresh_token"],
                    "client_id", ServiceFixture.TenantId).Error);
            }
        }

        [Fact]
        public void ActivateAccountCodeCheckKnowsTheMailedCode()
        {
            // The user is created directly, not through CreateActiveUser, so the account is left
            // unactivated and the mailed code can be checked before any activation.
            var created = JObject.FromObject(new
            {
                ItemId = "checked-user",
                TenantId = ServiceFixture.TenantId,
                UserName = "checked",
                Password = "Initial#2026",
                Email = "checked@mail.example",
                DisplayName = "Checked",
                RegisteredBy = 1,
                Roles = new[] { "appuser" },
                HostDomain = "localhost"
            });
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateUser", service.AdminToken, created).Status);
            // The code is the second-to-last path segment of the AccountActivationUrl in the last
            // activation mail sent to this address.
            var code = service.MailCode("checked@mail.example", "AccountActivation", "AccountActivationUrl");

            var valid = service.Query("ActivateAccountCodeCheck", service.SiteToken(), new { ActivateAccountCode = code }).Body;
            var invalid = service.Query("ActivateAccountCodeCheck", service.SiteToken(), new { ActivateAccountCode = "unknown" }).Body;

            Assert.True((bool)valid["CodeValid"]);
            Assert.False((bool)valid["PhoneNumberRequire"]);
            // An unknown code is reported through StatusCode 1.
            Assert.Equal(1, (int)invalid["StatusCode"]);
        }

        [Fact]
        public void ClientLibraryGetsTheUsersOfTheRunningService()
        {
            // Goes through the client library rather than the fixture's raw HTTP helpers; the web
            // client is built with a client-credentials token.
            var client = new SecurityClientService(new HttpWebClient(service.SiteToken()), new ConsoleLogger());

            // .Result blocks on the async call because the test method is synchronous.
            var response = client.GetUsers(new GetUsersQuery { PageLimit = 1 }).Result;

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var users = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            // PageLimit 1 caps the page at one user, while TotalCount still counts every user in
            // the store.
            Assert.Single(users["Users"]);
            Assert.True((int)users["TotalCount"] >= 1);
        }
    }
}
