/*
 * Answers whether an email address can still be registered by asking the security query repository
 * and inverting its answer into the response flag. The query's email is lowercased before it
 * reaches the repository.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class EmailAvailableQueryHandler : IQueryHandler<EmailAvailableQuery, EmailAvailableQueryResponse>
    {
        private readonly ISecurityQueryRepository queryRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public EmailAvailableQueryHandler(ISecurityQueryRepository queryRepository, ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
            this.securityContextProvider = securityContextProvider;
        }

        public EmailAvailableQueryResponse Handle(EmailAvailableQuery query)
        {
            var token = this.securityContextProvider.CurrentSiteToken;
            var unavailable = this.queryRepository.IsMailAvailable(query.Email.ToLower());
            return new EmailAvailableQueryResponse
            {
                IsAvailable = !unavailable
            };
        }
    }

    
}
