/*
 * Wraps one user result, with the total count and error messages passed to the QueryResponse base
 * constructor.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetUserByIdQueryResponse : QueryResponse
    {
        public GetUserByIdQueryResponse(UserResult user, long totalCount, string[] errorMessages)
            : base(totalCount, errorMessages)
        {
            User = user;
        }
        public UserResult User { get; set; }
    }
}
