/*
 * Reports whether a role with the given name exists, delegating the check to the security query
 * repository.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RoleExistsQueryHandler : IQueryHandler<RoleExistsQuery, RoleExistsQueryResult>
    {
        private readonly ISecurityQueryRepository queryRepository;

        public RoleExistsQueryHandler(ISecurityQueryRepository queryRepository, ISecurityContextProvider securityContextProvider)
        {
            this.queryRepository = queryRepository;
        }

        public RoleExistsQueryResult Handle(RoleExistsQuery query)
        {
            // The role name is passed as given, unlike the email check, which lowercases its input
            // first. Any case handling is left to RoleExists.
            var IsRoleExists = queryRepository.RoleExists(query.RoleName);

            return new RoleExistsQueryResult
            {
                Exists = IsRoleExists
            };
        }
    }
}
