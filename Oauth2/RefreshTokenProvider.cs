/*
 * Acts as the OAuth server's refresh-token provider, wired in by OAuthAuthorizationServerLoader.
 * The server calls CreateAsync when it issues tokens and ReceiveAsync when a refresh token is
 * presented; the key store is shared state between the two calls.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin.Security.Infrastructure;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Oauth2
{
    /// <summary>Keeps each refresh token as a key-store key holding its protected ticket, and records it per user and session; a token is used once.</summary>
    public class RefreshTokenProvider : IAuthenticationTokenProvider
    {
        /// <summary>
        /// 14 days is 20160 minutes. The key-store expiry is this value times 60, which is 1209600
        /// seconds, so the ticket's ExpiresUtc and its key's expiry match.
        /// </summary>
        private const int RefreshTokenExpireInMinutes = 14 * 24 * 60;
        private readonly IKeyStore keyStore;
        private readonly ISessionRepository sessionRepository;

        public RefreshTokenProvider(IKeyStore keyStore, ISessionRepository sessionRepository)
        {
            this.keyStore = keyStore;
            this.sessionRepository = sessionRepository;
        }

        public Task CreateAsync(AuthenticationTokenCreateContext context)
        {
            var refreshToken = Guid.NewGuid().ToString("n");
            context.Ticket.Properties.IssuedUtc = DateTimeOffset.UtcNow;
            context.Ticket.Properties.ExpiresUtc = DateTimeOffset.UtcNow.AddMinutes(RefreshTokenExpireInMinutes);
            keyStore.AddKeyWithExprity(refreshToken, context.SerializeTicket(), RefreshTokenExpireInMinutes * 60);

            // If the ticket has no user_id or session_id claim, null is recorded for that value
            // instead of failing.
            var userId = context.Ticket.Identity.FindFirst("user_id");
            var sessionId = context.Ticket.Identity.FindFirst("session_id");
            sessionRepository.AddRefreshToken(userId == null ? null : userId.Value, sessionId == null ? null : sessionId.Value, refreshToken);
            context.SetToken(refreshToken);
            return Task.CompletedTask;
        }

        public Task ReceiveAsync(AuthenticationTokenReceiveContext context)
        {
            // An empty, unknown or expired token restores no ticket.
            var protectedTicket = string.IsNullOrEmpty(context.Token) ? null : keyStore.GetValue(context.Token);
            if (protectedTicket != null)
            {
                context.DeserializeTicket(protectedTicket);
                keyStore.RemoveKey(context.Token);
            }
            return Task.CompletedTask;
        }
    }
}
