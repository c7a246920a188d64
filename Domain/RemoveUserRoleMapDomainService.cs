/*
 * Removes one user-to-role mapping by passing it straight to the security command repository's
 * RemoveUserRoleMap.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class RemoveUserRoleMapDomainService : IDomainService<UserRoleMap>
    {
        private readonly ISecurityCommandRepository _securityRepository;

        public RemoveUserRoleMapDomainService(ISecurityCommandRepository securityRepository)
        {
            _securityRepository = securityRepository;
        }

        /// <summary>
        /// The mapping is forwarded as given, without lookup or validation, so callers must supply
        /// the exact map to delete.
        /// </summary>
        public void Process(UserRoleMap userRoleMap)
        {
            _securityRepository.RemoveUserRoleMap(userRoleMap);
        }
    }
}
