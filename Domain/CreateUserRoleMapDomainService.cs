/*
 * Creates a user-to-role mapping by passing it unchanged to the security command repository.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.AppSuite.Logger;
    using Dalsalix.Zalvalor.Infrastructure;

    public class CreateUserRoleMapDomainService : IDomainService<UserRoleMap>
    {
        private readonly ISecurityCommandRepository securityCommandRepository;

        public CreateUserRoleMapDomainService(ISecurityCommandRepository securityCommandRepository)
        {
            this.securityCommandRepository = securityCommandRepository;
        }

        public void Process(UserRoleMap userRoleMap)
        {
            // No validation or duplicate check happens here; the map is stored as received.
            securityCommandRepository.CreateUserRoleMap(userRoleMap);
        }
    }
}
