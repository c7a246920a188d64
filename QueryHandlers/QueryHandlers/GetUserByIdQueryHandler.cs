/*
 * Fetches a user by id, returning the repository's response object unchanged with no checks of its
 * own.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers.QueryHandlers
{
    public class GetUserByIdQueryHandler : IQueryHandler<GetUserByIdQuery, GetUserByIdQueryResponse>
    {
        private readonly ISecurityQueryRepository _queryRepository;


        public GetUserByIdQueryHandler(ISecurityQueryRepository queryRepository)
        {
            _queryRepository = queryRepository;
        }

        public GetUserByIdQueryResponse Handle(GetUserByIdQuery query)
        {
            // The query's UserId is passed through unaltered, without lowercasing.
            return _queryRepository.GetUserById(query.UserId);
        }
    }
}
