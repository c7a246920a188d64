/*
 * End-to-end xunit tests of the account commands, run against one service that the "Service"
 * collection fixture shares. Each test drives commands, queries and token requests through
 * ServiceFixture, then checks the HTTP status, the error text, the stored documents, or the mails
 * and short messages the service wrote. Every test uses its own user names, so users from other
 * tests don't clash. Tests that need other tenant settings change the tenant from
 * TenantRepository.Current in place and put the default back in finally, so later tests keep the
 * defaults.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Tests
{
    /// <summary>
    /// In an xunit collection, every test class shares one ServiceFixture instance, and tests
    /// within the collection don't run in parallel.
    /// </summary>
    [Collection("Service")]
    public class AccountCommandTests
    {
        private readonly ServiceFixture service;

        public AccountCommandTests(ServiceFixture service)
        {
            this.service = service;
        }

        private static object NewUser(string userName, int registeredBy, string password = "Initial#2026")
        {
            return new
            {
                ItemId = Guid.NewGuid().ToString(),
                TenantId = ServiceFixture.TenantId,
                UserName = userName,
                Password = password,
                Email = userName + "@mail.example",
                FirstName = "ada",
                LastName = "lovelace",
                DisplayName = "Ada Lovelace",
                RegisteredBy = registeredBy,
                Roles = new[] { "appuser" },
                HostDomain = "localhost",
                Language = "en-US"
            };
        }

        [Fact]
        public void AdminCreatesAUserWhoActivatesTheAccountFromTheMail()
        {
            var invalidEmail = JObject.FromObject(NewUser("created", 1));
            // Only the email is broken, so "Email invalid" must come from the email check alone.
            invalidEmail["Email"] = "not-an-email";
            Assert.Contains("Email invalid", service.Command("CreateUser", service.AdminToken, invalidEmail).Body["ErrorMessages"].ToObject<string[]>());

            var password = service.CreateActiveUser("created");

            Assert.Equal(HttpStatusCode.OK, service.LogIn("created", password).Status);
            // Two users created the same way must get different stored hashes, so the hash cannot
            // depend on the password alone.
            service.CreateActiveUser("createdtwin");
            Assert.NotEqual((string)service.Stored("Users").First(u => (string)u["UserName"] == "createdtwin")["Password"],
                (string)service.Stored("Users").First(u => (string)u["UserName"] == "created")["Password"]);
            // Once the account is active, the code in the AccountActivated mail can't activate it
            // again; a used code gives the same "Request expired" as an unknown one.
            var activatedCode = service.MailCode("created@mail.example", "AccountActivated", "AccountActivationUrl");
            Assert.Equal("Request expired", (string)service.Command("ActivateAccount", service.SiteToken(),
                new { AccountActivationCode = activatedCode, NewPassword = "Taken#2026" }).Body["ErrorMessage"]);
            var stored = service.Stored("Users").First(u => (string)u["UserName"] == "created");
            // An admin-created user is stored with "anonymous" appended to the roles it was given;
            // the self sign-up test below sees only "appuser" in the log-in reply.
            Assert.Equal(new[] { "appuser", "anonymous" }, stored["Roles"].ToObject<string[]>());
            // Creating a user also stores a Person and a UserProfile whose UserId is the user's
            // ItemId.
            Assert.Contains(service.Stored("Persons"), p => (string)p["UserId"] == (string)stored["ItemId"]);
            Assert.Contains(service.Stored("UserProfiles"), p => (string)p["UserId"] == (string)stored["ItemId"]);
        }

        [Fact]
        public void ActivateAccountRefusesAWeakPasswordAndAnUnknownCode()
        {
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateUser", service.AdminToken, NewUser("weakling", 1)).Status);
            var code = service.MailCode("weakling@mail.example", "AccountActivation", "AccountActivationUrl");

            var weak = service.Command("ActivateAccount", service.SiteToken(), new { AccountActivationCode = code, NewPassword = "weak" });
            // "secret#2026" differs from an accepted password only by its capital letter, so the
            // strength rule requires an uppercase letter.
            Assert.Equal(HttpStatusCode.BadRequest, service.Command("ActivateAccount", service.SiteToken(), new { AccountActivationCode = code, NewPassword = "secret#2026" }).Status);
            // The password is strong here, so this refusal comes from the unknown code alone.
            var unknown = service.Command("ActivateAccount", service.SiteToken(), new { AccountActivationCode = "unknown", NewPassword = "Secret#2026" });

            Assert.Equal(HttpStatusCode.BadRequest, weak.Status);
            Assert.StartsWith("Password weak", (string)weak.Body["ErrorMessage"]);
            Assert.Equal("Request expired", (string)unknown.Body["ErrorMessage"]);
        }

        [Fact]
        public void SelfSignedUpUserLogsInAfterVerifyingTheEmail()
        {
            var siteToken = service.SiteToken();
            // Self sign-up applies the same strength rule: "weak" is too short and simple, and
            // "signed#2026" lacks a capital letter.
            Assert.Equal(HttpStatusCode.BadRequest, service.Command("CreateUser", siteToken, NewUser("selfweak", 2, "weak")).Status);
            Assert.Equal(HttpStatusCode.BadRequest, service.Command("CreateUser", siteToken, NewUser("selfcase", 2, "signed#2026")).Status);
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateUser", siteToken, NewUser("selfsigned", 2, "Signed#2026")).Status);
            // A self-signed-up user can't log in until the email is verified.
            Assert.Equal("email_not_verified", service.LogIn("selfsigned", "Signed#2026").Error);
            Assert.False(service.HashedWithTheCommonSaltAlone("selfsigned", "Signed#2026"));

            // VerifyEmail takes the mailed code in its AccountId field.
            var code = service.MailCode("selfsigned@mail.example", "VerifyEmail", "EmailVerification.PageUrl");
            Assert.Equal(HttpStatusCode.OK, service.Command("VerifyEmail", siteToken, new { AccountId = code }).Status);

            // The log-in reply carries the user as a JSON string, so it is parsed a second time;
            // FirstName was sent as "ada" and comes back as "Ada".
            var user = JObject.Parse((string)service.LogIn("selfsigned", "Signed#2026").Body["user"]);
            Assert.Equal(new[] { "appuser" }, user["Roles"].ToObject<string[]>());
            Assert.Equal("Ada", (string)user["FirstName"]);
        }

        [Fact]
        public void SocialLogInRegistrationIsRefusedByTheTenantStrategies()
        {
            // Social log-in (3) is not among the tenant's default strategies, "1" and "2".
            var social = service.Command("CreateUser", service.SiteToken(), NewUser("social", 3));

            Assert.Equal(HttpStatusCode.BadRequest, social.Status);
            Assert.Contains("The user creation is not supported by the tenant", social.Body["ErrorMessages"].ToObject<string[]>());
            var tenant = TenantRepository.Current.GetTenantByID(ServiceFixture.TenantId);
            // Strategies are compared as the string form of RegisteredBy: with only "2" left, an
            // admin command (1) is refused as well.
            tenant.SupportedUserRegistrationsStrategies = new[] { "2" };
            try
            {
                Assert.Contains("The user creation is not supported by the tenant",
                    service.Command("CreateUser", service.AdminToken, NewUser("byadmin", 1)).Body["ErrorMessages"].ToObject<string[]>());
            }
            finally
            {
                tenant.SupportedUserRegistrationsStrategies = new[] { "1", "2" };
            }
        }

        [Fact]
        public void AdminResendsTheActivationMail()
        {
            Assert.Equal(HttpStatusCode.OK, service.Command("CreateUser", service.AdminToken, NewUser("resent", 1)).Status);
            // The first activation mail is kept so that the resend can be shown to write a
            // different one.
            var firstMail = service.Mail("resent@mail.example", "AccountActivation");
            var userId = service.UserId("resent");

            Assert.Equal("Only an administrator can resend activation email",
                (string)service.Command("ResendActivationEmail", service.SiteToken(), new { UserId = userId }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("ResendActivationEmail", service.AdminToken, new { UserId = userId }).Status);
            Assert.NotEqual(firstMail.ToString(), service.Mail("resent@mail.example", "AccountActivation").ToString());
        }

        [Fact]
        public void UpdateUserChangesNamesRolesAndSendsANewActivationMailForANewEmail()
        {
            service.CreateActiveUser("updated");
            var user = service.Query("GetUserById", service.AdminToken, new { UserId = service.UserId("updated") }).Body["User"];
            user["DisplayName"] = "Renamed User";
            user["Roles"] = new JArray("appuser", "manager");
            user["Email"] = "renamed@mail.example";

            // A changed email clears EmailVarified and sends an AccountActivation mail to the new
            // address.
            Assert.Equal(HttpStatusCode.OK, service.Command("UpdateUser", service.AdminToken, user).Status);

            var stored = service.Stored("Users").First(u => (string)u["UserName"] == "updated");
            Assert.Equal("Renamed User", (string)stored["DisplayName"]);
            Assert.Equal(new[] { "appuser", "manager" }, stored["Roles"].ToObject<string[]>());
            Assert.False((bool)stored["EmailVarified"]);
            Assert.NotNull(service.Mail("renamed@mail.example", "AccountActivation"));

            // This update sends only ItemId, DisplayName and Active; the fields left out keep
            // their stored values, as the check below shows.
            Assert.Equal(HttpStatusCode.OK, service.Command("UpdateUser", service.AdminToken,
                new { ItemId = (string)stored["ItemId"], DisplayName = "Partly Renamed", Active = true }).Status);
            stored = service.Stored("Users").First(u => (string)u["UserName"] == "updated");
            Assert.Equal(new[] { "Partly Renamed", "updated", "tester", "renamed@mail.example" },
                new[] { "DisplayName", "FirstName", "LastName", "Email" }.Select(p => (string)stored[p]));
        }

        [Fact]
        public void OnlyAnAdminRemovesAUser()
        {
            service.CreateActiveUser("removed");
            var userId = service.UserId("removed");

            Assert.Equal("Only an administrator can delete users",
                (string)service.Command("RemoveUser", service.SiteToken(), new { ItemId = userId }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("RemoveUser", service.AdminToken, new { ItemId = userId }).Status);
            // A removed user gets the same error as a wrong password.
            Assert.Equal("incorrect_user_name_or_password", service.LogIn("removed", "Secret#2026").Error);
        }

        [Fact]
        public void ChangePasswordChecksTheOldOneAndEndsTheOtherSessions()
        {
            var password = service.CreateActiveUser("changer");
            // The first session is kept only for its refresh token; the password is changed with
            // the second session's token.
            var otherSession = service.LogIn("changer", password);
            var token = (string)service.LogIn("changer", password).Body["access_token"];

            Assert.Equal("Old password not matched",
                (string)service.Command("ChangePassword", token, new { OldPassword = "Wrong#2026", NewPassword = "Changed#2026" }).Body["ErrorMessage"]);
            // The lowercase "changed#2026" is refused by the strength rule before the accepted
            // change below.
            Assert.Equal(HttpStatusCode.BadRequest, service.Command("ChangePassword", token, new { OldPassword = password, NewPassword = "changed#2026" }).Status);
            Assert.Equal(HttpStatusCode.OK, service.Command("ChangePassword", token, new { OldPassword = password, NewPassword = "Changed#2026" }).Status);
            Assert.False(service.HashedWithTheCommonSaltAlone("changer", "Changed#2026"));

            Assert.Equal(HttpStatusCode.OK, service.LogIn("changer", "Changed#2026").Status);
            // Changing the password ends the other session: its refresh token now gives
            // invalid_grant.
            Assert.Equal("invalid_grant", service.Token("grant_type", "refresh_token", "refresh_token", (string)otherSession.Body["refresh_token"],
                "client_id", ServiceFixture.TenantId).Error);
            // The code in the PasswordChanged mail can't be used to activate the account.
            var changedCode = service.MailCode("changer@mail.example", "PasswordChanged", "AccountActivationUrl");
            Assert.Equal("Request expired", (string)service.Command("ActivateAccount", service.SiteToken(),
                new { AccountActivationCode = changedCode, NewPassword = "Taken#2026" }).Body["ErrorMessage"]);
        }

        [Fact]
        public void RecoveredAccountResetsItsPasswordWithTheMailedCode()
        {
            service.CreateActiveUser("recovered");
            var siteToken = service.SiteToken();
            Assert.Equal("Email_Not_Found", (string)service.Command("RecoverAccount", siteToken, new { Email = "nobody@mail.example" }).Body["ErrorMessage"]);
            // The address is written with a capital letter here, yet the mail goes to the stored
            // lowercase address, so the lookup ignores case.
            Assert.Equal(HttpStatusCode.OK, service.Command("RecoverAccount", siteToken, new { Email = "Recovered@mail.example" }).Status);
            var code = service.MailCode("recovered@mail.example", "RecoverAccount", "EmailVerification.PageUrl");

            Assert.True((bool)service.Query("RecoverAccountCodeCheck", siteToken, new { RecoverAccountCode = code }).Body["CodeValid"]);
            // The refused resets don't use up the code: the same code succeeds two lines below.
            Assert.Equal(HttpStatusCode.BadRequest, service.Command("ResetPassword", siteToken, new { RecoverAccountCode = code, NewPassword = "weak" }).Status);
            Assert.Equal(HttpStatusCode.BadRequest, service.Command("ResetPassword", siteToken, new { RecoverAccountCode = code, NewPassword = "reset#2026" }).Status);
            Assert.Equal(HttpStatusCode.OK, service.Command("ResetPassword", siteToken, new { RecoverAccountCode = code, NewPassword = "Reset#2026" }).Status);
            Assert.False(service.HashedWithTheCommonSaltAlone("recovered", "Reset#2026"));

            Assert.Equal(HttpStatusCode.OK, service.LogIn("recovered", "Reset#2026").Status);
            // After a successful reset the same code is no longer valid.
            Assert.False((bool)service.Query("RecoverAccountCodeCheck", siteToken, new { RecoverAccountCode = code }).Body["CodeValid"]);
        }

        [Fact]
        public void RecoverAccountAsksForTheCaptchaWhereTheTenantHasIt()
        {
            service.CreateActiveUser("captchaed");
            var siteToken = service.SiteToken();
            var tenant = TenantRepository.Current.GetTenantByID(ServiceFixture.TenantId);
            tenant.CaptchaEnabled = true;
            try
            {
                var captcha = service.Query("GetCaptcha", siteToken, new { Purpose = ThrottlingPurposes.ResetPassword });
                Assert.False((bool)service.Query("GetCaptcha", siteToken, new { Purpose = ThrottlingPurposes.PrimaryLogin }).Body["Locked"]);

                Assert.Equal("Captcha_Not_Matched", (string)service.Command("RecoverAccount", siteToken,
                    new { Email = "captchaed@mail.example", CaptchaString = "WRONG1" }).Body["ErrorMessage"]);
                Assert.Equal(HttpStatusCode.OK, service.Command("RecoverAccount", siteToken,
                    new { Email = "captchaed@mail.example", CaptchaString = ServiceFixture.CaptchaText((string)captcha.Body["CaptchaUri"]) }).Status);
            }
            finally
            {
                tenant.CaptchaEnabled = false;
            }
        }

        [Fact]
        public void ChangeEmailMailsTheNewAddress()
        {
            var password = service.CreateActiveUser("mover");
            var token = (string)service.LogIn("mover", password).Body["access_token"];
            var userId = service.UserId("mover");

            Assert.Equal("Current email should not be the new email", (string)service.Command("ChangeEmail", token,
                new { UserId = userId, CurrentEmail = "mover@mail.example", NewEmail = "mover@mail.example" }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("ChangeEmail", token,
                new { UserId = userId, CurrentEmail = "mover@mail.example", NewEmail = "moved@mail.example" }).Status);
            Assert.NotNull(service.Mail("moved@mail.example", "AccountActivation"));
        }

        [Fact]
        public void ChangeLanguageStoresTheUsersLanguage()
        {
            var password = service.CreateActiveUser("linguist");
            var token = (string)service.LogIn("linguist", password).Body["access_token"];
            var userId = service.UserId("linguist");

            Assert.Equal("Language cannot be empty", (string)service.Command("ChangeLanguage", token, new { UserId = userId, Language = "" }).Body["ErrorMessage"]);
            Assert.Equal(HttpStatusCode.OK, service.Command("ChangeLanguage", token, new { UserId = userId, Language = "de-DE" }).Status);
            Assert.Equal("de-DE", (string)service.Stored("Users").First(u => (string)u["UserName"] == "linguist")["Language"]);
        }

        [Fact]
        public void Refresh2FaCodeSendsANewCode()
        {
            var tenant = TenantRepository.Current.GetTenantByID(ServiceFixture.TenantId);
            tenant.TwoFactorEnabled = true;
            try
            {
                var password = service.CreateActiveUser("refresher", new { TwoFactorEnabled = true, PhoneNumber = "+4915187654321", CountryCode = "DE" },
                    "+4915187654321", "DE");
                // With two factors on, the log-in fails, and its error_description holds JSON with
                // the TwoFactorToken.
                var twoFactorToken = (string)JObject.Parse((string)service.LogIn("refresher", password).Body["error_description"])["TwoFactorToken"];
                var firstCode = service.SmsCode("+4915187654321");

                Assert.Equal("Invalid two factor auth token", (string)service.Command("Refresh2FaCode", service.SiteToken(),
                    new { TwoFactorAuthToken = "unknown" }).Body["ErrorMessage"]);
                Assert.Equal(HttpStatusCode.OK, service.Command("Refresh2FaCode", service.SiteToken(), new { TwoFactorAuthToken = twoFactorToken }).Status);

                var newCode = service.SmsCode("+4915187654321");
                // If the refreshed code happens to equal the old one, "x" is sent instead, so this
                // check always sends a code that doesn't match.
                Assert.Equal("two_factor_code_missmatched", service.Token("grant_type", "authenticate_two_factor_code", "two_factor_token", twoFactorToken,
                    "two_factor_code", firstCode == newCode ? "x" : firstCode).Error);
                Assert.Equal(HttpStatusCode.OK, service.Token("grant_type", "authenticate_two_factor_code", "two_factor_token", twoFactorToken,
                    "two_factor_code", newCode).Status);
            }
            finally
            {
                tenant.TwoFactorEnabled = false;
            }
        }
    }
}
