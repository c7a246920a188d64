/*
 * Answers a user search by passing the whole query, with its paging, sort and filter settings, to
 * the security query repository and returning that response unchanged.
 */
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetUsersQueryHandler : IQueryHandler<GetUsersQuery, GetUsersQueryResponse>
    {
        private readonly ISecurityQueryRepository _queryRepository;
        public GetUsersQueryHandler(ISecurityQueryRepository queryRepository)
        {
            _queryRepository = queryRepository;
        }
        public GetUsersQueryResponse Handle(GetUsersQuery query)
        {
            return _queryRepository.GetUsers(query);
        }
    }
}
