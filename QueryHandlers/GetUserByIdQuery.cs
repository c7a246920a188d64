/*
 * Requests a single user by the id in UserId.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetUserByIdQuery : IQuery<GetUserByIdQueryResponse>
    {
        public string UserId { get; set; }
    }
}
