/*
 * Logs the current user out by fetching all of that user's refresh tokens from the session
 * repository and removing each one from the key store.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class LogOutAllQueryHandler : IQueryHandler<LogOutAllQuery, LogOutAllQueryResponse>
    {
        private readonly IKeyStore keyStore;
        private readonly ISessionRepository sessionRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public LogOutAllQueryHandler(ISecurityContextProvider securityContextProvider, ISessionRepository sessionRepository, IKeyStore keyStore)
        {
            this.keyStore = keyStore;
            this.sessionRepository = sessionRepository;
            this.securityContextProvider = securityContextProvider;
        }

        public LogOutAllQueryResponse Handle(LogOutAllQuery query)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            // Tokens are looked up by the context's user id. An empty list leaves the key store
            // untouched.
            var refreshTokens = sessionRepository.GetAllRefreshTokens(securityContext.UserId);

            foreach (var refreshToken in refreshTokens)
            {
                keyStore.RemoveKey(refreshToken);
            }

            // Status is true once the loop ends, including when there were no tokens to remove.
            return new LogOutAllQueryResponse { Status = true };
        }
    }
}
