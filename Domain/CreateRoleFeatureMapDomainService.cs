/*
 * Saves a role-to-feature mapping as an upsert. An existing mapping found through
 * GetRoleFeatureMapByRoleNameCaseIgnored, using the input's RoleFeatureMapCaseIgnored value, is
 * overwritten; otherwise a new one is created with a generated id and audit fields. The current
 * user from the security context is recorded as updater or creator.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.Zalvalor.Infrastructure;
    using System;

    public class CreateRoleFeatureMapDomainService : IDomainService<RoleFeatureMap>
    {
        private readonly ISecurityCommandRepository securityCommandRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public CreateRoleFeatureMapDomainService(ISecurityCommandRepository securityCommandRepository, ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
            this.securityCommandRepository = securityCommandRepository;
        }

        public void Process(RoleFeatureMap roleFeatureMap)
        {
            var securityContext = this.securityContextProvider.GetSecurityContext();
            var roleFeatureMapData = securityCommandRepository.GetRoleFeatureMapByRoleNameCaseIgnored(roleFeatureMap.RoleFeatureMapCaseIgnored);

            if(roleFeatureMapData != null )
            {
                // The stored record keeps its ItemId and creation fields; RoleName and the whole
                // FeatureIds set are replaced by the input, not merged.
                roleFeatureMapData.RoleName = roleFeatureMap.RoleName;
                roleFeatureMapData.FeatureIds = roleFeatureMap.FeatureIds;
                roleFeatureMapData.LastUpdateDate = DateTime.UtcNow;
                roleFeatureMapData.LastUpdatedBy = securityContext.UserId;

                securityCommandRepository.UpdateRoleFeatureMap(roleFeatureMapData);
            }
            else
            {
                // Two separate UtcNow reads are made, so CreateDate and LastUpdateDate may differ
                // by a tick; Language is always set to "EN".
                roleFeatureMap.CreateDate = DateTime.UtcNow;
                roleFeatureMap.CreatedBy = securityContext.UserId;
                roleFeatureMap.ItemId = Guid.NewGuid().ToString();
                roleFeatureMap.Language = "EN";
                roleFeatureMap.LastUpdateDate = DateTime.UtcNow;
                roleFeatureMap.LastUpdatedBy = securityContext.UserId;
                
                securityCommandRepository.CreateRoleFeatureMap(roleFeatureMap);
            }

        }
    }
}
