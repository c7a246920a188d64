/*
 * Implements an OWIN OAuth authorization server provider that resolves the calling site from the
 * request's Origin header and then issues tickets for the password, refresh-token,
 * client-credentials and custom authenticate_two_factor_code grants. ValidateClientAuthentication
 * runs before each grant method and stores the site, its tenant id, the captcha value and the
 * device token in the OWIN context under "as:" keys, which the grant methods and
 * TokenEndpointResponse read back. Failed password logins feed a per-user throttling handler that
 * can demand a captcha. A password login may also divert into a two-factor step that keeps a
 * serialized TwoFactorAuthenticationInfo in the key store and sends an SMS code. The custom grant
 * redeems that code and returns a device token, which lets later password logins skip the SMS
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Dalsalix.AppSuite.DataDefination.Core;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.ShortMessageService.Driver;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Security.Oauth2
{
    /// <summary>
    /// Keeps only the injected collaborators; all per-request data travels through the OWIN context
    /// under "as:" keys.
    /// </summary>
    public class Oauth2AuthorizationServerProvider : OAuthAuthorizationServerProvider
    {
        private readonly IKeyStore keyStore;
        private readonly IAppSettings appSettings;
        private readonly IOAuthRepository oauthRepository;
        private readonly ITenantRepository tenantRepository;
        private readonly ICaptchaService captchaService;
    


        public Oauth2AuthorizationServerProvider(IOAuthRepository oauthRepository, ITenantRepository tenantRepository,
            IKeyStore keyStore, IAppSettings appSettings, ICaptchaService captchaService)
        {
            this.keyStore = keyStore;
            this.oauthRepository = oauthRepository;
            this.tenantRepository = tenantRepository;
            this.appSettings = appSettings;
            this.captchaService = captchaService;
        }

        /// <summary>
        /// Reads client credentials from the Basic header, or from the form body if that fails. A
        /// request with no client id is still accepted, but a supplied client id must equal the
        /// tenant id of the site found through Origin.
        /// </summary>
        public override Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
        {
            string clientId = string.Empty;
            string clientSecret = string.Empty;

            if (!context.TryGetBasicCredentials(out clientId, out clientSecret))
            {
                context.TryGetFormCredentials(out clientId, out clientSecret);
            }

            // The site lookup depends on the host in Origin, so a request without that header is
            // rejected before anything else is checked.
            if (!context.OwinContext.Request.Headers.ContainsKey("Origin"))
            {
                context.SetError("http_origin_header_is_require", "http_origin_header_is_require");
                return Task.FromResult(0);
            }

            var origin = context.OwinContext.Request.Headers.Get("Origin");
            Uri originUri;
            var hostName = Uri.TryCreate(origin, UriKind.Absolute, out originUri) ? originUri.Host : origin;
            var siteInfo = this.tenantRepository.GetSiteByHostName(hostName);
            if (siteInfo == null)
            {
                var message = string.Format("Site '{0}' is not registered in the system.", hostName);
                context.SetError("site_is_not_registered", message);
                return Task.FromResult(0);
            }

            // An empty or missing client id skips this comparison, so the site alone decides the
            // tenant.
            if (!string.IsNullOrEmpty(clientId) && clientId != siteInfo.TenantId)
            {
                context.SetError("invalid_client", "Client id is not the one of the site");
                return Task.FromResult(0);
            }

            // A missing captcha_value is stored as an empty string, so the captcha comparison in
            // GrantResourceOwnerCredentials always receives a non-null string.
            string isCaptchaCompleted =
                context.Parameters.Get("captcha_value") == null ? string.Empty : context.Parameters.Get("captcha_value");
            context.OwinContext.Set("as:captcha_value", isCaptchaCompleted);

            string deviceToken = context.Parameters.Get("device_token") == null
                ? string.Empty
                : context.Parameters.Get("device_token");
            context.OwinContext.Set("as:device_token", deviceToken);

            // The stored client id is the site's tenant id, not the value the caller sent;
            // TokenEndpointResponse echoes it back as client_id.
            context.OwinContext.Set("as:client_id", siteInfo.TenantId);
            context.OwinContext.Set("as:site_object", siteInfo);
            context.Validated();
            return Task.FromResult(0);
        }

        /// <summary>
        /// Handles the password grant. It tries the login first, applies captcha throttling on
        /// failure or while a lock is active, then checks site roles, the active flag and email
        /// verification in that order. Finally it either starts two-factor authentication or issues
        /// the ticket.
        /// </summary>
        public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
        {
            // Depends on the as:site_object value stored by ValidateClientAuthentication earlier
            // in the same request.
            var site = context.OwinContext.Get<Site>("as:site_object");
            var tenant = this.tenantRepository.GetTenantByID(site.TenantId);

            // The login name is lowercased and a null user name becomes empty, so lookups do not
            // depend on case.
            var logIn = (context.UserName == null ? string.Empty : context.UserName).ToLower();

            var user = await this.oauthRepository.LogInResourceOwner(logIn, context.Password,
                site.TenantId, tenant.LogInStrategy);
            if (user == null)
            {
                user = this.oauthRepository.GetUserByUserName(logIn, site.TenantId, tenant.LogInStrategy);

                // Throttling applies only when the tenant enables captcha and the user name
                // belongs to a known user; unknown names just get the generic error.
                if (tenant.CaptchaEnabled && user != null)
                {
                    var throttleHandler = RequestThrottlingHandler.CreateInline(site.TenantId, site.ItemId,
                        user.UserName, this.keyStore);
                    // First failure: there is no lock yet, so Lock starts one with an empty value.
                    // Later failures while locked call Retry, until GetRetryCount exceeds 2. From
                    // then on, every failure gets a captcha challenge instead of the plain error.
                    var isLocked = throttleHandler.IsLocked(ThrottlingPurposes.LogIn, user.UserName);
                    if (isLocked)
                    {
                        var failedCount = throttleHandler.GetRetryCount(ThrottlingPurposes.LogIn, user.UserName);
                        if (failedCount > 2)
                        {
                            // The temporary token authenticates this provider's call to the
                            // captcha service on behalf of the user.
                            var accessToken = this.GenerateTemporaryAccessToken(user, site);
                            var captcha = await this.captchaService.GetCaptchaUriAsync(ThrottlingPurposes.LogIn,
                                user.UserName, accessToken);
                            if (captcha.Success)
                            {
                                // Retry stores the captcha string as the lock's additional value.
                                // The next correct-password attempt must send a matching
                                // captcha_value; that check is in the success path below.
                                var lockId = throttleHandler.Retry(ThrottlingPurposes.LogIn,
                                    user.UserName, captcha.CaptchaString);
                                context.SetError("captcha_require", captcha.CaptchaUri);
                                context.SetError("Session_Lock_Id", lockId.ToString());

                                return;
                            }
                            else
                            {
                                // If no captcha could be obtained, the lock is cleared, so the
                                // next failure starts over with Lock.
                                throttleHandler.UnLock(ThrottlingPurposes.LogIn, user.UserName);
                            }
                        }
                        else
                        {
                            throttleHandler.Retry(ThrottlingPurposes.LogIn, user.UserName, String.Empty);
                        }
                    }
                    else
                    {
                        throttleHandler.Lock(ThrottlingPurposes.LogIn, user.UserName, String.Empty);
                    }
                }


                // Wrong passwords and unknown users get the same error, except when a captcha
                // challenge was returned above.
                context.SetError("incorrect_user_name_or_password", "incorrect_user_name_or_password");

                return;
            }

            // A correct password is not enough while a lock exists: a tenant with captcha enabled
            // also requires the captcha answer that was stored with the lock.
            var requestThrottlingHandler = RequestThrottlingHandler.CreateInline(site.TenantId, site.ItemId, user.UserName,
                this.keyStore);

            var captchaLocked = requestThrottlingHandler.IsLocked(ThrottlingPurposes.LogIn, user.UserName);
            if (tenant.CaptchaEnabled && captchaLocked)
            {
                var lockedCaptchaValue = requestThrottlingHandler.GetAdditionalValue(ThrottlingPurposes.LogIn,
                    user.UserName);
                var requestCaptchaValue = context.OwinContext.Get<string>("as:captcha_value");
                // The comparison ignores case. A match removes the lock and login continues. A
                // mismatch issues a fresh captcha, unless the captcha service fails; in that case
                // the lock is removed and login continues.
                var captchasAreEqual = lockedCaptchaValue.Equals(requestCaptchaValue, StringComparison.InvariantCultureIgnoreCase);
                if (!captchasAreEqual)
                {
                    var accessToken = this.GenerateTemporaryAccessToken(user, site);
                    var captcha = await this.captchaService.GetCaptchaUriAsync(ThrottlingPurposes.LogIn,
                        user.UserName, accessToken);
                    if (captcha.Success)
                    {
                        var lockId = requestThrottlingHandler.Retry(ThrottlingPurposes.LogIn, user.UserName, captcha.CaptchaString);
                        context.SetError("captcha_require", captcha.CaptchaUri);
                        context.SetError("Session_Lock_Id", lockId);

                        return;
                    }
                    else
                    {
                        requestThrottlingHandler.UnLock(ThrottlingPurposes.LogIn, user.UserName);
                    }
                }
                else
                    requestThrottlingHandler.UnLock(ThrottlingPurposes.LogIn, user.UserName);
            }

            // These checks run only after the password and captcha have passed, and each one ends
            // the request with its own error code.
            var userAllowedToAccessTheSite = this.CheckIfUserAllowedToAccessTheSite(site, user);
            if (!userAllowedToAccessTheSite)
            {
                context.SetError("access_to_the_site_is_denied", "access_to_the_site_is_denied");
                return;
            }

            if (!user.Active)
            {
                context.SetError("user_account_disabled", "user_account_disabled");
                return;
            }

            if (!user.EmailVarified)
            {
                context.SetError("email_not_verified", "email_not_verified");
                return;
            }

            // Two-factor is required only when both the user and the tenant enable it. A valid
            // device token from an earlier authenticate_two_factor_code grant skips it.
            var userPrefersTwoFactorAuthentication = user.TwoFactorEnabled && tenant.TwoFactorEnabled;
            string deviceToken = context.OwinContext.Get<string>("as:device_token");
            bool deviceTokenOk = IsDeviceTokenValid(deviceToken, user.ItemId);

            if (userPrefersTwoFactorAuthentication && !deviceTokenOk)
            {
                await this.HandleAuthenticateTwoFactorCredentials(context, user, site);
                return;
            }
            // The "n" format gives 32 hex digits without hyphens; the same id goes into the
            // session_id claim.
            var sessionId = Guid.NewGuid().ToString("n");
            context.OwinContext.Set("as:session_id", sessionId);

            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            // The user's ItemId becomes both the sub claim and the Name claim; the email is
            // lowercased before it is stored.
            PopulateDefaultClaims(identity, site.Name, site.ItemId, user.UserName, user.ItemId, user.DisplayName,
                site.TenantId, user.Roles, site.HostName, sessionId, true, user.Email.ToLower(), site.Language,
                user.PhoneNumber);

            // TokenEndpointResponse reads as:User to add the user JSON for password-grant
            // requests.
            context.OwinContext.Set("as:User", user);
            context.OwinContext.Set("as:grant_Type", "password");
            var ticket = new AuthenticationTicket(identity, new AuthenticationProperties());
            // Login information is updated just before the ticket is validated, so it is recorded
            // only for fully successful logins.
            this.oauthRepository.UpdateUserLogInInformation(user.ItemId, tenant.ItemId);
            context.Validated(ticket);
        }

        /// <summary>
        /// A null or empty RolesAllowedToRead leaves the site open to everyone. Otherwise one
        /// matching role is enough, and case is ignored: site ["Admin"] and user ["admin","Editor"]
        /// gives true.
        /// </summary>
        private bool CheckIfUserAllowedToAccessTheSite(Site site, User user)
        {
            var rolesAllowedToAccessTheSite = site.RolesAllowedToRead ?? new string[0];
            if (!rolesAllowedToAccessTheSite.Any())
            {
                return true;
            }

            foreach (var roleAllowedToAccessTheSite in rolesAllowedToAccessTheSite)
            {
                var userHasAccessToSite = user.Roles.Any(ur => ur.Equals(roleAllowedToAccessTheSite, StringComparison.InvariantCultureIgnoreCase));
                if (userHasAccessToSite)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Builds the token from the user id without hyphens, "-device-token-" and a fresh GUID.
        /// For example, user "ab-cd" gets "abcd-device-token-" followed by 32 hex digits. The whole
        /// string is the key store key, with an expiry of DeviceTokenExpireInMinutes times 60.
        /// </summary>
        private string RegisterDeviceToken(string userId)
        {
            var suffix = Guid.NewGuid().ToString("n");
            userId = userId.Replace("-", string.Empty);
            var deviceToken = string.Format("{0}-device-token-{1}", userId, suffix);
            this.keyStore.AddKeyWithExprity(deviceToken, suffix, appSettings.DeviceTokenExpireInMinutes * 60);
            return deviceToken;
        }

        /// <summary>
        /// A token is valid only if it is not blank, splits into exactly two parts, its prefix
        /// equals the hyphen-free user id (ignoring case), and its key still exists in the store.
        /// The stored value itself is not compared.
        /// </summary>
        private bool IsDeviceTokenValid(string deviceToken, string userId)
        {
            userId = userId.Replace("-", string.Empty);

            if (string.IsNullOrWhiteSpace(deviceToken))
            {
                return false;
            }

            // RemoveEmptyEntries means "abcd-device-token-" gives one part and fails. A token with
            // the separator twice gives three parts and also fails.
            var splitedDeviceToken = deviceToken.Split(new string[] { "-device-token-" }, StringSplitOptions.RemoveEmptyEntries);
            if (!splitedDeviceToken.Length.Equals(2))
            {
                return false;
            }

            var tokenUserId = splitedDeviceToken[0];
            if (!tokenUserId.Equals(userId, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }

            if (!this.keyStore.KeyExists(deviceToken))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A refresh token is honoured only if its tenant_id claim equals the client id validated
        /// for this request. The new ticket reuses the original identity and properties unchanged,
        /// so claims such as session_id carry over.
        /// </summary>
        public override Task GrantRefreshToken(OAuthGrantRefreshTokenContext context)
        {
            var originalClient = context.Ticket.Identity.FindFirst("tenant_id").Value;

            if (originalClient != context.ClientId)
            {
                context.SetError("refresh_token_is_not_issued_for_current_site",
                    "refresh_token_is_not_issued_for_current_site");
                return Task.FromResult<object>(null);
            }

            var newTicket = new AuthenticationTicket(
                context.Ticket.Identity,
                context.Ticket.Properties);

            context.OwinContext.Set("as:grant_Type", "refresh_token");
            context.Validated(newTicket);
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Copies every ticket property into the token response as an extra top-level parameter.
        /// </summary>
        public override Task TokenEndpoint(OAuthTokenEndpointContext context)
        {
            foreach (KeyValuePair<string, string> property in context.Properties.Dictionary)
            {
                context.AdditionalResponseParameters.Add(property.Key, property.Value);
            }

            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Always adds client_id, taken from as:client_id. The user JSON is keyed on the request's
        /// grant type, so it is added only for password requests. A successful
        /// authenticate_two_factor_code request adds device_token instead.
        /// </summary>
        public override Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context)
        {
            var clientId = context.OwinContext.Get<string>("as:client_id");
            context.AdditionalResponseParameters.Add("client_id", clientId);

            if (context.TokenEndpointRequest.GrantType.Equals("password", StringComparison.InvariantCultureIgnoreCase))
            {
                var authorizedUser = context.OwinContext.Get<User>("as:User");
                if (authorizedUser != null)
                {
                    // Projects only these user fields. The JSON is added as a single string
                    // parameter, so clients must parse it a second time.
                    var useInformation = new
                    {
                        authorizedUser.Active,
                     
                        authorizedUser.DisplayName,
                        Email = authorizedUser.Email.ToLower(),
                        authorizedUser.EmailVarified,
                        authorizedUser.Language,
                        authorizedUser.PhoneNumber,
                        authorizedUser.ProfileImageUrl,
                        authorizedUser.Roles,
                        authorizedUser.TenantId,
                        authorizedUser.UserName,
                        authorizedUser.FirstName,
                        authorizedUser.UserSignup,
                        authorizedUser.ProfileImageId,
                        authorizedUser.EverLoggedIn,
                        authorizedUser.PersonIdentifier,
                        authorizedUser.ItemId
                    };
                    var userInformationJson = JsonConvert.SerializeObject(useInformation, Formatting.Indented);
                    context.AdditionalResponseParameters.Add("user", userInformationJson);
                }

            }

            // RegisterDeviceToken fills as:device_token during the custom grant, so this returns
            // the new token to the client for later password logins.
            if (context.TokenEndpointRequest.GrantType.Equals("authenticate_two_factor_code", StringComparison.InvariantCultureIgnoreCase))
            {
                var deviceToken = context.OwinContext.Get<string>("as:device_token");
                if (!string.IsNullOrWhiteSpace(deviceToken))
                {
                    context.AdditionalResponseParameters.Add("device_token", deviceToken);
                }
            }

            return base.TokenEndpointResponse(context);
        }

        /// <summary>
        /// Issues an anonymous ticket for the site itself. The site's name and ItemId stand in for
        /// the user, the only role is "anonymous", and user_loggedin is False.
        /// </summary>
        public override Task GrantClientCredentials(OAuthGrantClientCredentialsContext context)
        {
            var sessionId = Guid.NewGuid().ToString("n");
            context.OwinContext.Set("as:session_id", sessionId);

            var site = context.OwinContext.Get<Site>("as:site_object");
            var claimsIdentity = new ClaimsIdentity(context.Options.AuthenticationType);
            PopulateDefaultClaims(claimsIdentity, site.Name, site.ItemId, site.Name, site.ItemId,
                site.Name, site.TenantId, new string[] { "anonymous" }, site.HostName, sessionId, false, "info@company.example", site.Language,
                string.Empty);

            var ticket = new AuthenticationTicket(claimsIdentity, new AuthenticationProperties());
            context.Validated(ticket);
            context.OwinContext.Set("as:grant_Type", "client_credentials");
            return base.GrantClientCredentials(context);
        }


        /// <summary>
        /// Adds the fixed claim set shared by every grant and by the temporary token. When userId
        /// is blank, sub and display_name fall back to the site's id and name. Name always equals
        /// sub, each role becomes a separate Role claim, and email and phone are lowercased.
        /// Language defaults to "EN" when null.
        /// </summary>
        public static void PopulateDefaultClaims(ClaimsIdentity identity, string siteName, string siteId, string userName,
            string userId, string userDisplayName,
            string tenantId, string[] roles, string origin,
            string sessionId, bool userLoggedIn, string email, string language, string phoneNumber)
        {
            var sub = string.IsNullOrWhiteSpace(userId) ? siteId : userId;
            var displayName = string.IsNullOrWhiteSpace(userId) ? siteName : userDisplayName;

            identity.AddClaim(new Claim("tenant_id", tenantId));
            identity.AddClaim(new Claim("sub", sub));
            identity.AddClaim(new Claim("site_id", siteId));
            identity.AddClaim(new Claim("origin", origin));
            identity.AddClaim(new Claim("session_id", sessionId));
            identity.AddClaim(new Claim("user_id", userId));
            identity.AddClaim(new Claim("display_name", displayName ?? string.Empty));
            identity.AddClaim(new Claim("site_name", siteName));
            identity.AddClaim(new Claim("user_name", userName));
            identity.AddClaim(new Claim("email", email.ToLower()));
            identity.AddClaim(new Claim("phone_number", string.IsNullOrWhiteSpace(phoneNumber) ? string.Empty : phoneNumber.ToLower()));
            identity.AddClaim(new Claim("language", language ?? "EN"));
            identity.AddClaim(new Claim("user_loggedin", Convert.ToString(userLoggedIn)));
            identity.AddClaim(new Claim(ClaimTypes.Name, sub));

            foreach (var role in roles)
            {
                identity.AddClaim(new Claim(ClaimTypes.Role, role));
            }
        }

        /// <summary>
        /// Only authenticate_two_factor_code is accepted as a custom grant; any other grant type is
        /// refused.
        /// </summary>
        public override Task GrantCustomExtension(OAuthGrantCustomExtensionContext context)
        {
            if (!context.GrantType.Equals("authenticate_two_factor_code", StringComparison.InvariantCultureIgnoreCase))
            {
                context.SetError("grant_not_supported", "grant_not_supported");
                return Task.FromResult<object>(null);
            }

            // The token is checked before the code, so a request missing both reports
            // two_factor_token_require.
            var twoFactorCode = context.Parameters["two_factor_code"];
            var twoFactorToken = context.Parameters["two_factor_token"];

            var validationErrormessage = string.Empty;
            if (string.IsNullOrWhiteSpace(twoFactorToken))
            {
                validationErrormessage = "two_factor_token_require";
            }
            else if (string.IsNullOrWhiteSpace(twoFactorCode))
            {
                validationErrormessage = "two_factor_code_require";
            }

            if (!string.IsNullOrWhiteSpace(validationErrormessage))
            {
                context.SetError("invalid_two_factor_code", validationErrormessage);
                return Task.FromResult<object>(null);
            }

            // The token key disappears after a successful redemption, after too many wrong codes,
            // or when its expiry passes; each case ends here.
            var keyExists = this.keyStore.KeyExists(twoFactorToken);
            if (!keyExists)
            {
                context.SetError("invalid_two_factor_token", "invalid_two_factor_token");
                return Task.FromResult<object>(null);
            }

            var twoFactorAuthenticationBase64String = this.keyStore.GetValue(twoFactorToken);
            var twoFactorAuthenticationInfo = TwoFactorAuthenticationInfo.GetFromBase64String(twoFactorAuthenticationBase64String);

            var info = context.OwinContext.Get<Site>("as:site_object");
            // Stops a code issued through one tenant's site from being redeemed through another
            // tenant's site.
            if (twoFactorAuthenticationInfo.UserInfo.TenantId != info.TenantId)
            {
                context.SetError("two_factor_code_is_not_issued_for_current_site",
                    "two_factor_code_is_not_issued_for_current_site");
                return Task.FromResult<object>(null);
            }

            // Wrong codes are counted per two-factor token. Once the retry count exceeds 2, the
            // token is deleted, so further attempts fail with invalid_two_factor_token and the
            // user must log in again.
            if (!twoFactorAuthenticationInfo.TwoFactorCode.Equals(twoFactorCode))
            {
                var throttleHandler = RequestThrottlingHandler.CreateInline(info.TenantId, info.ItemId, twoFactorToken, this.keyStore);
                throttleHandler.Retry(ThrottlingPurposes.TwoFactorAuthentication, twoFactorToken, string.Empty);
                if (throttleHandler.GetRetryCount(ThrottlingPurposes.TwoFactorAuthentication, twoFactorToken) > 2)
                {
                    this.keyStore.RemoveKey(twoFactorToken);
                }

                context.SetError("two_factor_code_missmatched",
                    "two_factor_code_missmatched");
                return Task.FromResult<object>(null);
            }

            // Removing the key makes the code single use once it matches.
            this.keyStore.RemoveKey(twoFactorToken);

            var sessionId = Guid.NewGuid().ToString("n");
            context.OwinContext.Set("as:session_id", sessionId);

            var site = context.OwinContext.Get<Site>("as:site_object");
            var identity = new ClaimsIdentity(context.Options.AuthenticationType);
            PopulateDefaultClaims(identity, site.Name, site.ItemId, twoFactorAuthenticationInfo.UserInfo.UserName,
                twoFactorAuthenticationInfo.UserInfo.ItemId, twoFactorAuthenticationInfo.UserInfo.DisplayName,
                site.TenantId, twoFactorAuthenticationInfo.UserInfo.Roles, site.HostName, sessionId, true,
                twoFactorAuthenticationInfo.UserInfo.Email.ToLower(), site.Language,
                twoFactorAuthenticationInfo.UserInfo.PhoneNumber);

            // as:User and as:grant_Type are set here as in the password grant, but
            // TokenEndpointResponse adds the user JSON based on the request's grant type, which is
            // authenticate_two_factor_code.
            context.OwinContext.Set("as:User", twoFactorAuthenticationInfo.UserInfo);
            context.OwinContext.Set("as:grant_Type", "password");
            // The new device token is tied to this user's id and read back by IsDeviceTokenValid
            // on later password logins.
            var deviceToken = this.RegisterDeviceToken(twoFactorAuthenticationInfo.UserInfo.ItemId);
            context.OwinContext.Set("as:device_token", deviceToken);
            var ticket = new AuthenticationTicket(identity, new AuthenticationProperties());
            this.oauthRepository.UpdateUserLogInInformation(twoFactorAuthenticationInfo.UserInfo.ItemId,
                site.TenantId);
            context.Validated(ticket);
            return Task.FromResult<object>(null);
        }

        /// <summary>
        /// Starts two-factor login. A user without a phone number is rejected. Otherwise the info
        /// is stored under a new two-factor token, an SMS carrying the code is sent, and the
        /// request ends with the two_factor_code_require error.
        /// </summary>
        private async Task HandleAuthenticateTwoFactorCredentials(
            OAuthGrantResourceOwnerCredentialsContext context, User user, Site site)
        {
            if (string.IsNullOrWhiteSpace(user.PhoneNumber))
            {
                context.SetError("user_has_no_phone_number", "user_has_no_phone_number");
                return;
            }

            var twoFactorCode = TwoFactorAuthenticationInfo.GenerateRandomAccessCode();
            var twoFactorAuthenticationInfo = TwoFactorAuthenticationInfo.Create(user);
            var twoFactorAuthenticationInfoBase64String = twoFactorAuthenticationInfo.Serilize();
            // The serialized info, including the user and the expected code, is what
            // GrantCustomExtension reads back under the same token.
            var status = this.keyStore.AddKeyWithExprity(twoFactorAuthenticationInfo.TwoFactorToken,
                twoFactorAuthenticationInfoBase64String, 10000);

            var accessToken = this.GenerateTemporaryAccessToken(user, site);

            var tenantInfo = this.tenantRepository.GetTenantByID(twoFactorAuthenticationInfo.UserInfo.TenantId);
            // Falls back to "no name" when the tenant is missing or its owner name is blank.
            var tenantOwnerName = tenantInfo == null ? "no name" : string.IsNullOrWhiteSpace(tenantInfo.OwnerName) ? "no name" : tenantInfo.OwnerName;
            // The SMS carries the code stored inside the serialized info, which
            // GrantCustomExtension compares against.
            var twoFactorCodeMessageText = $"{twoFactorAuthenticationInfo.TwoFactorCode} is your {tenantOwnerName} verification code.";

            var sendShortMessageCommand = new SendShortMessageCommand
            {
                MessageText = twoFactorCodeMessageText,
                DestinationNumber = user.PhoneNumber
            };

            // The SMS service is called with the temporary access token issued for this user.
            var shortMessageServiceClient =
                new ShortMessageServiceClient(appSettings.ShortMessageServiceBaseUrl, accessToken);
            var commandResponse = await shortMessageServiceClient.SendShortMessage(sendShortMessageCommand);
            // Any status other than 200 fails the login; the service's error text is passed on in
            // the description.
            if (commandResponse.HttpStatusCode != System.Net.HttpStatusCode.OK)
            {
                context.SetError("error_sending_sms_with_two_factor_code",
                    $"Error in sending two factor authentication code. Detail {commandResponse.ErrorMessage}");

                return;
            }

            var twoFactorTokenResponse =
                TwoFactorCodeResponse.Create(user.PhoneNumber, twoFactorAuthenticationInfo.TwoFactorToken);
            var twoFactorTokenResponseJson = JsonConvert.SerializeObject(twoFactorTokenResponse);

            // The challenge travels as an OAuth error: its description is the JSON holding the
            // phone number and two-factor token, which the client sends back with the code.
            context.SetError("two_factor_code_require", twoFactorTokenResponseJson);
            context.Response.StatusCode = 401;
        }

        /// <summary>
        /// Issues a short-lived Bearer token for calls to the captcha and SMS services on the
        /// user's behalf. It has a fresh session id in the default hyphenated GUID format,
        /// user_loggedin is False, and it expires after AccessTokenExpireTimeSpanInMinute minutes.
        /// </summary>
        private string GenerateTemporaryAccessToken(User user, Site site)
        {
            var accessTokenExpirationInMinute = appSettings.AccessTokenExpireTimeSpanInMinute;
            var accessTokenExpiresTimeSpan = TimeSpan.FromMinutes(accessTokenExpirationInMinute);
            var accessTokenIdentity = new ClaimsIdentity("Bearer");
            PopulateDefaultClaims(accessTokenIdentity, site.Name, site.ItemId, user.UserName,
                user.ItemId, user.DisplayName,
                site.TenantId, user.Roles, site.HostName, Guid.NewGuid().ToString(), false, user.Email.ToLower(), site.Language,
                user.PhoneNumber);

            var authenticationProperties = new AuthenticationProperties
            {
                IssuedUtc = DateTime.UtcNow,
                ExpiresUtc = DateTime.UtcNow.Add(accessTokenExpiresTimeSpan)
            };

            var accessTokenAuthenticationTicket = new AuthenticationTicket(accessTokenIdentity,
                authenticationProperties);

            // Protecting the ticket with the server's own AccessTokenFormat produces a token that
            // anything reading this server's access tokens can unprotect.
            var accessToken =
                OAuthAuthorizationServerLoader.OAuthAuthorizationServerOptions.AccessTokenFormat.Protect(
                    accessTokenAuthenticationTicket);
            return accessToken;
        }
    }
}
