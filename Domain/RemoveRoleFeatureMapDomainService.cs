/*
 * A domain service that deletes a role-feature map. Process passes only the map's ItemId to the
 * command repository, which removes every stored map with that ItemId; no other field of the map
 * is read.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.Zalvalor.Infrastructure;

    public class RemoveRoleFeatureMapDomainService : IDomainService<RoleFeatureMap>
    {
        private readonly ISecurityCommandRepository securityCommandRepository;

        public RemoveRoleFeatureMapDomainService(ISecurityCommandRepository securityCommandRepository)
        {
            this.securityCommandRepository = securityCommandRepository;
        }

        public void Process(RoleFeatureMap roleFeatureMap)
        {
            securityCommandRepository.RemoveRoleFeatureMap(roleFeatureMap.ItemId);
        }
    }
}
