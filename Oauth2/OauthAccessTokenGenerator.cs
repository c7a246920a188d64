/*
 * Issues an access token outside the token endpoint. It builds the default claims from a
 * TokenInfo, stamps issue and expiry times, and protects the ticket with the server's own format,
 * so bearer authentication accepts the result.
 */
using System;
using System.Security.Claims;
using Microsoft.Owin.Security;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Oauth2
{
    public class OauthAccessTokenGenerator : IOauthAccessTokenGenerator
    {
        public string GenerateAccessToken(TokenInfo tokenInfo)
        {
            var options = OAuthAuthorizationServerLoader.OAuthAuthorizationServerOptions;
            var identity = new ClaimsIdentity(options.AuthenticationType);
            // A new GUID is passed in as a claim value for each token, and a null email becomes an
            // empty string.
            Oauth2AuthorizationServerProvider.PopulateDefaultClaims(identity, tokenInfo.SiteName, tokenInfo.SiteId, tokenInfo.UserName,
                tokenInfo.UserId, tokenInfo.DisplayName, tokenInfo.TenantId, tokenInfo.Roles, tokenInfo.Origin, Guid.NewGuid().ToString("n"),
                false, tokenInfo.Email ?? string.Empty, null, null);

            var properties = new AuthenticationProperties
            {
                IssuedUtc = DateTimeOffset.UtcNow,
                ExpiresUtc = DateTimeOffset.UtcNow.Add(options.AccessTokenExpireTimeSpan)
            };
            return options.AccessTokenFormat.Protect(new AuthenticationTicket(identity, properties));
        }
    }
}
