/*
 * Checks an account-recovery code by testing whether it exists as a key in the key store. It
 * echoes the code back with the result.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RecoverAccountQueryHandler : IQueryHandler<RecoverAccountCodeCheckQuery, RecoverAccountCodeCheckQueryResponse>
    {
        private readonly IKeyStore keyStore;

        public RecoverAccountQueryHandler(IKeyStore keyStore)
        {
            this.keyStore = keyStore;
        }

        public RecoverAccountCodeCheckQueryResponse Handle(RecoverAccountCodeCheckQuery query)
        {
            // A code is reported valid exactly when the key exists. Nothing else about the code is
            // checked here.
            var exist = keyStore.KeyExists(query.RecoverAccountCode);

            return new RecoverAccountCodeCheckQueryResponse
                {
                    CodeValid = exist,
                    RecoverAccountCode = query.RecoverAccountCode
                };
        }
    }
}
