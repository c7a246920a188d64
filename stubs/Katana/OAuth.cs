// Stand-in for Katana's Microsoft.Owin.Security.OAuth: the OAuth2 token endpoint and bearer authentication.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;

namespace Microsoft.Owin.Security.OAuth
{
    public class OAuthAuthorizationServerOptions
    {
        public OAuthAuthorizationServerOptions()
        {
            AuthenticationType = "Bearer";
            AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(20);
        }

        public PathString TokenEndpointPath { get; set; }
        public TimeSpan AccessTokenExpireTimeSpan { get; set; }
        /// <summary>
        /// This stub never reads AllowInsecureHttp, so token requests over plain HTTP are served;
        /// Katana's authorization server ignores them while the flag is false.
        /// </summary>
        public bool AllowInsecureHttp { get; set; }
        public string AuthenticationType { get; set; }
        public OAuthAuthorizationServerProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
        public IAuthenticationTokenProvider RefreshTokenProvider { get; set; }
    }

    public class OAuthBearerAuthenticationOptions
    {
        public ISecureDataFormat<AuthenticationTicket> AccessTokenFormat { get; set; }
    }

    public class OAuthAuthorizationServerProvider
    {
        public virtual Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context) { return Task.CompletedTask; }
        public virtual Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context) { return Task.CompletedTask; }
        public virtual Task GrantRefreshToken(OAuthGrantRefreshTokenContext context) { return Task.CompletedTask; }
        public virtual Task GrantClientCredentials(OAuthGrantClientCredentialsContext context) { return Task.CompletedTask; }
        public virtual Task GrantCustomExtension(OAuthGrantCustomExtensionContext context) { return Task.CompletedTask; }
        public virtual Task TokenEndpoint(OAuthTokenEndpointContext context) { return Task.CompletedTask; }
        public virtual Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context) { return Task.CompletedTask; }
    }

    public class TokenEndpointRequest
    {
        public string GrantType { get; set; }
    }

    public abstract class BaseOAuthContext
    {
        protected BaseOAuthContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, ReadableStringCollection parameters)
        {
            OwinContext = owinContext;
            Options = options;
            Parameters = parameters;
        }

        public IOwinContext OwinContext { get; private set; }
        public OAuthAuthorizationServerOptions Options { get; private set; }
        public ReadableStringCollection Parameters { get; private set; }
        public OwinResponse Response { get { return OwinContext.Response; } }
        public string ClientId { get; protected set; }
        public bool IsValidated { get; private set; }
        public string Error { get; private set; }
        public string ErrorDescription { get; private set; }
        public AuthenticationTicket Ticket { get; protected set; }

        public bool Validated()
        {
            IsValidated = true;
            Error = null;
            return true;
        }

        public bool Validated(AuthenticationTicket ticket)
        {
            Ticket = ticket;
            return Validated();
        }

        public void SetError(string error, string errorDescription)
        {
            IsValidated = false;
            Error = error;
            ErrorDescription = errorDescription;
        }
    }

    public class OAuthValidateClientAuthenticationContext : BaseOAuthContext
    {
        public OAuthValidateClientAuthenticationContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, ReadableStringCollection parameters)
            : base(owinContext, options, parameters)
        {
        }

        public bool TryGetBasicCredentials(out string clientId, out string clientSecret)
        {
            clientId = clientSecret = null;
            var authorization = OwinContext.Request.Headers.Get("Authorization");
            if (authorization == null || !authorization.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            try
            {
                // In this stub, a decoded value without a colon still succeeds, with a null
                // secret; Katana's TryGetBasicCredentials returns false in that case.
                var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())).Split(':', 2);
                clientId = ClientId = credentials[0];
                clientSecret = credentials.Length > 1 ? credentials[1] : null;
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        public bool TryGetFormCredentials(out string clientId, out string clientSecret)
        {
            // This stub reads the secret and sets ClientId even when client_id is empty; Katana
            // returns null for both outputs and leaves ClientId unset in that case.
            clientId = Parameters.Get("client_id");
            clientSecret = Parameters.Get("client_secret");
            ClientId = clientId;
            return !string.IsNullOrEmpty(clientId);
        }
    }

    public class OAuthGrantResourceOwnerCredentialsContext : BaseOAuthContext
    {
        public OAuthGrantResourceOwnerCredentialsContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, ReadableStringCollection parameters, string clientId)
            : base(owinContext, options, parameters)
        {
            ClientId = clientId;
            UserName = parameters.Get("username");
            Password = parameters.Get("password");
        }

        public string UserName { get; private set; }
        public string Password { get; private set; }
    }

    public class OAuthGrantRefreshTokenContext : BaseOAuthContext
    {
        public OAuthGrantRefreshTokenContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, ReadableStringCollection parameters, string clientId, AuthenticationTicket ticket)
            : base(owinContext, options, parameters)
        {
            ClientId = clientId;
            Ticket = ticket;
        }
    }

    public class OAuthGrantClientCredentialsContext : BaseOAuthContext
    {
        public OAuthGrantClientCredentialsContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, ReadableStringCollection parameters, string clientId)
            : base(owinContext, options, parameters)
        {
            ClientId = clientId;
        }
    }

    public class OAuthGrantCustomExtensionContext : BaseOAuthContext
    {
        public OAuthGrantCustomExtensionContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, ReadableStringCollection parameters, string clientId, string grantType)
            : base(owinContext, options, parameters)
        {
            ClientId = clientId;
            GrantType = grantType;
        }

        public string GrantType { get; private set; }
    }

    public class OAuthTokenEndpointContext : BaseOAuthContext
    {
        public OAuthTokenEndpointContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket,
            TokenEndpointRequest tokenEndpointRequest, IDictionary<string, object> additionalResponseParameters)
            : base(owinContext, options, null)
        {
            Ticket = ticket;
            TokenEndpointRequest = tokenEndpointRequest;
            AdditionalResponseParameters = additionalResponseParameters;
        }

        public AuthenticationProperties Properties { get { return Ticket.Properties; } }
        public TokenEndpointRequest TokenEndpointRequest { get; private set; }
        public IDictionary<string, object> AdditionalResponseParameters { get; private set; }
    }

    public class OAuthTokenEndpointResponseContext : OAuthTokenEndpointContext
    {
        public OAuthTokenEndpointResponseContext(IOwinContext owinContext, OAuthAuthorizationServerOptions options, AuthenticationTicket ticket,
            TokenEndpointRequest tokenEndpointRequest, IDictionary<string, object> additionalResponseParameters, string accessToken)
            : base(owinContext, options, ticket, tokenEndpointRequest, additionalResponseParameters)
        {
            AccessToken = accessToken;
        }

        public string AccessToken { get; private set; }
    }
}

namespace Owin
{
    public static class OAuthAuthorizationServerExtensions
    {
        public static IAppBuilder UseOAuthAuthorizationServer(this IAppBuilder app, OAuthAuthorizationServerOptions options)
        {
            return app.Use(async (context, next) =>
            {
                if (context.Request.Method != "POST" || !string.Equals(context.Request.Path, options.TokenEndpointPath.Value, StringComparison.OrdinalIgnoreCase))
                {
                    await next();
                    return;
                }
                await InvokeTokenEndpoint(context, options, await context.Request.ReadFormAsync());
            });
        }

        private static async Task InvokeTokenEndpoint(IOwinContext context, OAuthAuthorizationServerOptions options, ReadableStringCollection form)
        {
            var provider = options.Provider;
            var clientContext = new OAuthValidateClientAuthenticationContext(context, options, form);
            await provider.ValidateClientAuthentication(clientContext);
            if (!clientContext.IsValidated)
            {
                WriteError(context, clientContext.Error ?? "invalid_client", clientContext.ErrorDescription);
                return;
            }

            var grantType = form.Get("grant_type") ?? string.Empty;
            BaseOAuthContext grantContext;
            if (grantType == "password")
            {
                var passwordContext = new OAuthGrantResourceOwnerCredentialsContext(context, options, form, clientContext.ClientId);
                await provider.GrantResourceOwnerCredentials(passwordContext);
                grantContext = passwordContext;
            }
            else if (grantType == "refresh_token")
            {
                // The refresh token is read with AccessTokenFormat; Katana uses the options'
                // separate RefreshTokenFormat, which this stub does not have.
                var receiveContext = new AuthenticationTokenReceiveContext(context, options.AccessTokenFormat, form.Get("refresh_token"));
                await options.RefreshTokenProvider.ReceiveAsync(receiveContext);
                var refreshTicket = receiveContext.Ticket;
                if (refreshTicket == null || refreshTicket.Properties.ExpiresUtc < DateTimeOffset.UtcNow)
                {
                    WriteError(context, "invalid_grant", null);
                    return;
                }
                var refreshContext = new OAuthGrantRefreshTokenContext(context, options, form, clientContext.ClientId, refreshTicket);
                await provider.GrantRefreshToken(refreshContext);
                grantContext = refreshContext;
            }
            else if (grantType == "client_credentials")
            {
                var clientCredentialsContext = new OAuthGrantClientCredentialsContext(context, options, form, clientContext.ClientId);
                await provider.GrantClientCredentials(clientCredentialsContext);
                grantContext = clientCredentialsContext;
            }
            else
            {
                var extensionContext = new OAuthGrantCustomExtensionContext(context, options, form, clientContext.ClientId, grantType);
                await provider.GrantCustomExtension(extensionContext);
                grantContext = extensionContext;
            }

            if (!grantContext.IsValidated || grantContext.Ticket == null)
            {
                WriteError(context, grantContext.Error ?? "invalid_grant", grantContext.ErrorDescription);
                return;
            }

            var ticket = grantContext.Ticket;
            var issued = DateTimeOffset.UtcNow;
            var expires = issued.Add(options.AccessTokenExpireTimeSpan);
            ticket.Properties.IssuedUtc = issued;
            ticket.Properties.ExpiresUtc = expires;

            var tokenEndpointRequest = new TokenEndpointRequest { GrantType = grantType };
            var additionalResponseParameters = new Dictionary<string, object>();
            await provider.TokenEndpoint(new OAuthTokenEndpointContext(context, options, ticket, tokenEndpointRequest, additionalResponseParameters));

            var accessToken = options.AccessTokenFormat.Protect(ticket);
            var createContext = new AuthenticationTokenCreateContext(context, options.AccessTokenFormat, ticket);
            await options.RefreshTokenProvider.CreateAsync(createContext);

            await provider.TokenEndpointResponse(new OAuthTokenEndpointResponseContext(context, options, ticket, tokenEndpointRequest,
                additionalResponseParameters, accessToken));

            var body = new Dictionary<string, object>
            {
                { "access_token", accessToken },
                { "token_type", "bearer" },
                { "expires_in", (long)(expires - issued).TotalSeconds }
            };
            if (!string.IsNullOrEmpty(createContext.Token))
            {
                body.Add("refresh_token", createContext.Token);
            }
            foreach (var parameter in additionalResponseParameters)
            {
                body[parameter.Key] = parameter.Value;
            }
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Write(JsonConvert.SerializeObject(body));
        }

        private static void WriteError(IOwinContext context, string error, string errorDescription)
        {
            if (context.Response.StatusCode == 200)
            {
                context.Response.StatusCode = 400;
            }
            var body = new Dictionary<string, string> { { "error", error } };
            if (errorDescription != null)
            {
                body.Add("error_description", errorDescription);
            }
            context.Response.ContentType = "application/json;charset=UTF-8";
            context.Response.Write(JsonConvert.SerializeObject(body));
        }
    }

    public static class OAuthBearerAuthenticationExtensions
    {
        public static IAppBuilder UseOAuthBearerAuthentication(this IAppBuilder app, OAuthBearerAuthenticationOptions options)
        {
            return app.Use((context, next) =>
            {
                var authorization = context.Request.Headers.Get("Authorization");
                if (authorization != null && authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    var ticket = options.AccessTokenFormat.Unprotect(authorization.Substring(7).Trim());
                    // A ticket without ExpiresUtc is rejected in this stub, because the lifted
                    // comparison with null is false; Katana's bearer handler accepts such a ticket
                    // and rejects only a past expiry.
                    if (ticket != null && ticket.Properties.ExpiresUtc > DateTimeOffset.UtcNow)
                    {
                        context.Request.User = new ClaimsPrincipal(ticket.Identity);
                    }
                }
                return next();
            });
        }
    }
}
