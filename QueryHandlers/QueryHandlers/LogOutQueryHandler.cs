/*
 * Logs out by removing the query's refresh token from the key store and reporting the store's
 * result.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers.QueryHandlers
{
    public class LogOutQueryHandler : IQueryHandler<LogOutQuery, LogOutQueryResponse>
    {
        private readonly IKeyStore keyStore;

        public LogOutQueryHandler(IKeyStore keyStore)
        {
            this.keyStore = keyStore;
        }

        public LogOutQueryResponse Handle(LogOutQuery query)
        {
            // Status is whatever RemoveKey returns, so it reflects that call alone.
            bool status = this.keyStore.RemoveKey(query.RefreshToken);
            return new LogOutQueryResponse { Status = status};
        }
    }
}
