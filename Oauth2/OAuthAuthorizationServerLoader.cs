/*
 * Sets up the OWIN OAuth authorization server and bearer authentication, and keeps the server
 * options in a static property that OauthAccessTokenGenerator reads. Load must run before any
 * token is generated there; until then the property is null.
 */
using System;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Dalsalix.Zalvalor.Infrastructure;
using Owin;

namespace Dalsalix.Zalvalor.Security.Oauth2
{
    public static class OAuthAuthorizationServerLoader
    {
        public static OAuthAuthorizationServerOptions OAuthAuthorizationServerOptions { get; private set; }

        public static void Load(IAppBuilder app, OAuthAuthorizationServerProvider provider, IAuthenticationTokenProvider refreshTokenProvider,
            ISecureDataFormat<AuthenticationTicket> accessTokenFormat, IAppSettings appSettings)
        {
            // Tokens are issued at /token. An access token lasts AccessTokenExpireTimeSpanInMinute
            // minutes; for example, 60 gives one hour.
            OAuthAuthorizationServerOptions = new OAuthAuthorizationServerOptions
            {
                TokenEndpointPath = new PathString("/token"),
                AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(appSettings.AccessTokenExpireTimeSpanInMinute),
                AllowInsecureHttp = true,
                Provider = provider,
                AccessTokenFormat = accessTokenFormat,
                RefreshTokenProvider = refreshTokenProvider
            };
            app.UseOAuthAuthorizationServer(OAuthAuthorizationServerOptions);
            // Bearer authentication uses the same accessTokenFormat, so it can unprotect the
            // tokens this server issues.
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions { AccessTokenFormat = accessTokenFormat });
        }
    }
}
