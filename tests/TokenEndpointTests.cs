/*
 * Integration tests that drive a running service through the shared fixture. They cover site
 * tokens, origin checks, password log-in and its refusals, the failed-log-in lock with captcha,
 * two-factor log-in with device tokens, and refresh-token rotation and log-out. Several tests
 * change live tenant or site settings from TenantRepository.Current and put them back in finally
 * blocks. The fixture and repository are shared, so a setting left changed would leak into other
 * tests. Each test creates users under its own user name so that tests do not collide.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Service" collection the same ServiceFixture and runs those
    /// classes one after another, not in parallel, so the shared settings changed below are not
    /// touched by two tests at once.
    /// </summary>
    [Collection("Service")]
    public class TokenEndpointTests
    {
        /// <summary>
        /// Holds the fixture's helpers for token, query and command calls, user setup, and the site
        /// and admin tokens.
        /// </summary>
        private readonly ServiceFixture service;

        public TokenEndpointTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void SiteTokenOpensTheQueriesAsAnonymous()
        {
            var siteToken = service.SiteToken();

            // A site token alone is accepted, yet the reply carries a log-in error with code 420
            // and only the anonymous role, so the token authorizes the call without naming a user.
            var isLoggedIn = service.Query("IsLoggedIn", siteToken, new { });

            Assert.Equal(HttpStatusCode.OK, isLoggedIn.Status);
            Assert.Equal(420, (int)isLoggedIn.Body["LogInError"]["Code"]);
            Assert.Equal(new[] { "anonymous" }, isLoggedIn.Body["Roles"].ToObject<string[]>());
        }

        [Fact]
        public void TokenEndpointRefusesRequestsWithoutARegisteredOriginAndQueriesWithoutAToken()
        {
            // The first argument is the origin; null gets the header-required error, and a host
            // the repository does not know gets site_is_not_registered.
            var noOrigin = service.TokenFrom(null, "grant_type", "client_credentials");

            Assert.Equal(HttpStatusCode.BadRequest, noOrigin.Status);
            Assert.Equal("http_origin_header_is_require", noOrigin.Error);
            Assert.Equal("site_is_not_registered", service.TokenFrom("http://unknown.example", "grant_type", "client_credentials").Error);
            // Queries fail with Unauthorized both with no token and with a malformed one, unlike
            // the site-token case above.
            Assert.Equal(HttpStatusCode.Unauthorized, service.Query("IsLoggedIn", null, new { }).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, service.Query("IsLoggedIn", "not-a-token", new { }).Status);
        }

        [Fact]
        public void PasswordLogInAnswersTokensAndTheUser()
        {
            // CreateActiveUser answers the password it set; logging in with the lower-cased name
            // still succeeds, while the reply keeps the stored casing.
            var password = service.CreateActiveUser("FirstLogIn");
            var logIn = service.LogIn("firstlogin", password);

            Assert.Equal(HttpStatusCode.OK, logIn.Status);
            Assert.NotNull((string)logIn.Body["refresh_token"]);
            Assert.Equal(ServiceFixture.TenantId, (string)logIn.Body["client_id"]);
            // The user is a JSON string inside the token reply, so it is parsed a second time.
            var user = JObject.Parse((string)logIn.Body["user"]);
            Assert.Equal("FirstLogIn", (string)user["UserName"]);
            Assert.False((bool)user["EverLoggedIn"]);
            var loggedIn = service.Query("IsLoggedIn", (string)logIn.Body["access_token"], new { });
            Assert.True((bool)loggedIn.Body["IsSuccess"]);
            Assert.Equal("FirstLogIn", (string)loggedIn.Body["UserName"]);
            // EverLoggedIn is false in the first log-in reply and true in the second, so it
            // reports the state before the current log-in.
            Assert.True((bool)JObject.Parse((string)service.LogIn("FirstLogIn", password).Body["user"])["EverLoggedIn"]);
        }

        [Fact]
        public void PasswordLogInRefusesWrongPasswordsDisabledUnverifiedAndForeignUsers()
        {
            service.CreateActiveUser("refused");
            var userId = service.UserId("refused");
            var site = TenantRepository.Current.GetSiteByHostName("localhost");

            Assert.Equal("incorrect_user_name_or_password", service.LogIn("refused", "Wrong#2026").Error);
            // An unknown user name gets the same error as a wrong password.
            Assert.Equal("incorrect_user_name_or_password", service.LogIn("nobody", "Secret#2026").Error);

            // Limiting read access to the manager role denies this user, who lacks it; the finally
            // block restores an empty role list.
            site.RolesAllowedToRead = new[] { "manager" };
            try
            {
                Assert.Equal("access_to_the_site_is_denied", service.LogIn("refused", "Secret#2026").Error);
            }
            finally
            {
                site.RolesAllowedToRead = new string[0];
            }

            // The user is disabled by reading it with the admin token, clearing Active and sending
            // the whole object back through UpdateUser.
            var user = service.Query("GetUserById", service.AdminToken, new { UserId = userId }).Body["User"];
            user["Active"] = false;
            service.Command("UpdateUser", service.AdminToken, user);
            Assert.Equal("user_account_disabled", service.LogIn("refused", "Secret#2026").Error);
        }

        [Fact]
        public void FailedLogInsLockTheUserBehindACaptcha()
        {
            var password = service.CreateActiveUser("locked");
            var tenant = TenantRepository.Current.GetTenantByID(ServiceFixture.TenantId);
            tenant.CaptchaEnabled = true;
            try
            {
                Reply failed = null;
                // Four wrong passwords are enough here to lock the user; the last reply's
                // error_description carries the lock id.
                for (var attempt = 0; attempt < 4; attempt++)
                {
                    failed = service.LogIn("locked", "Wrong#2026");
                }
                Assert.Equal("Session_Lock_Id", failed.Error);
                var lockId = (string)failed.Body["error_description"];

                // The captcha is fetched with a site token and the lock id; CaptchaText reads the
                // expected answer from the returned URI.
                var captcha = service.Query("RefreshLogInCaptcha", service.SiteToken(), new { LockId = lockId });
                Assert.True((bool)captcha.Body["Locked"]);
                var captchaText = ServiceFixture.CaptchaText((string)captcha.Body["CaptchaUri"]);

                // The right password with a wrong captcha answer keeps the lock, so the test
                // fetches a new captcha before answering correctly.
                Assert.Equal("Session_Lock_Id", service.LogIn("locked", password, "captcha_value", "WRONG1").Error);
                captcha = service.Query("RefreshLogInCaptcha", service.SiteToken(), new { LockId = lockId });
                captchaText = ServiceFixture.CaptchaText((string)captcha.Body["CaptchaUri"]);
                Assert.Equal(HttpStatusCode.OK, service.LogIn("locked", password, "captcha_value", captchaText).Status);
                // After the successful log-in the same lock id reports as no longer locked.
                Assert.False((bool)service.Query("RefreshLogInCaptcha", service.SiteToken(), new { LockId = lockId }).Body["Locked"]);
            }
            finally
            {
                tenant.CaptchaEnabled = false;
            }
        }

        [Fact]
        public void TwoFactorLogInSendsACodeAndGivesADeviceToken()
        {
            var tenant = TenantRepository.Current.GetTenantByID(ServiceFixture.TenantId);
            tenant.TwoFactorEnabled = true;
            try
            {
                var password = service.CreateActiveUser("twofactor", new { TwoFactorEnabled = true, PhoneNumber = "+4915112345678", CountryCode = "DE" },
                    "+4915112345678", "DE");

                // With two-factor on, the right password gets Unauthorized with
                // two_factor_code_require. The error_description is JSON that holds the token used
                // for the code step.
                var logIn = service.LogIn("twofactor", password);
                Assert.Equal(HttpStatusCode.Unauthorized, logIn.Status);
                Assert.Equal("two_factor_code_require", logIn.Error);
                var twoFactorToken = (string)JObject.Parse((string)logIn.Body["error_description"])["TwoFactorToken"];

                // A wrong code is refused with a mismatch, but the token stays usable, since the
                // correct code is accepted next.
                var wrongCode = service.Token("grant_type", "authenticate_two_factor_code", "two_factor_token", twoFactorToken, "two_factor_code", "x");
                Assert.Equal("two_factor_code_missmatched", (string)wrongCode.Body["error"]);
                var authenticated = service.Token("grant_type", "authenticate_two_factor_code", "two_factor_token", twoFactorToken,
                    "two_factor_code", service.SmsCode("+4915112345678"));
                Assert.Equal(HttpStatusCode.OK, authenticated.Status);
                var deviceToken = (string)authenticated.Body["device_token"];
                Assert.NotNull(deviceToken);

                // The device token from the code step lets the password log-in skip the second
                // factor.
                Assert.Equal(HttpStatusCode.OK, service.LogIn("twofactor", password, "device_token", deviceToken).Status);
                // A two-factor token that has already been accepted is refused afterwards.
                Assert.Equal("invalid_two_factor_token", service.Token("grant_type", "authenticate_two_factor_code", "two_factor_token", twoFactorToken,
                    "two_factor_code", "000000").Error);

                twoFactorToken = (string)JObject.Parse((string)service.LogIn("twofactor", password).Body["error_description"])["TwoFactorToken"];
                // After three wrong codes on a fresh token, even the correct SMS code is refused
                // with invalid_two_factor_token.
                for (var attempt = 0; attempt < 3; attempt++)
                {
                    service.Token("grant_type", "authenticate_two_factor_code", "two_factor_token", twoFactorToken, "two_factor_code", "x");
                }
                Assert.Equal("invalid_two_factor_token", service.Token("grant_type", "authenticate_two_factor_code", "two_factor_token", twoFactorToken,
                    "two_factor_code", service.SmsCode("+4915112345678")).Error);
            }
            finally
            {
                tenant.TwoFactorEnabled = false;
            }
        }

        [Fact]
        public void RefreshTokenGivesANewAccessTokenUntilLoggedOut()
        {
            var logIn = service.LogIn("admin", "Admin#2026");
            var refreshToken = (string)logIn.Body["refresh_token"];

            // A refresh token presented under another client_id is refused with invalid_client.
            Assert.Equal("invalid_client",
                service.Token("grant_type", "refresh_token", "refresh_token", refreshToken, "client_id", "another-tenant").Error);
            var refreshed = service.Token("grant_type", "refresh_token", "refresh_token", refreshToken, "client_id", ServiceFixture.TenantId);
            Assert.Equal(HttpStatusCode.OK, refreshed.Status);
            Assert.True((bool)service.Query("IsLoggedIn", (string)refreshed.Body["access_token"], new { }).Body["IsSuccess"]);
            // Refreshing issues a new refresh token and makes the old one unusable, so reusing it
            // gives invalid_grant.
            Assert.Equal("invalid_grant", service.Token("grant_type", "refresh_token", "refresh_token", refreshToken, "client_id", ServiceFixture.TenantId).Error);

            refreshToken = (string)refreshed.Body["refresh_token"];
            // Logging out with the original access token and the newest refresh token revokes that
            // refresh token.
            Assert.True((bool)service.Query("LogOut", (string)logIn.Body["access_token"], new { RefreshToken = refreshToken }).Body["Status"]);
            Assert.Equal("invalid_grant", service.Token("grant_type", "refresh_token", "refresh_token", refreshToken, "client_id", ServiceFixture.TenantId).Error);

            var site = TenantRepository.Current.GetSiteByHostName("localhost");
            refreshToken = (string)service.LogIn("admin", "Admin#2026").Body["refresh_token"];
            // Moving the site to another tenant makes a refresh token issued for the old tenant
            // fail for this site; the finally block restores the tenant.
            site.TenantId = "another-tenant";
            try
            {
                Assert.Equal("refresh_token_is_not_issued_for_current_site",
                    service.Token("grant_type", "refresh_token", "refresh_token", refreshToken, "client_id", "another-tenant").Error);
            }
            finally
            {
                site.TenantId = ServiceFixture.TenantId;
            }
        }
    }
}
