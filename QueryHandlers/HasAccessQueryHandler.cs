/*
 * Decides access to a service/controller/action like HasAccessQueryExHandler does. It grants
 * access by collecting the feature ids mapped to the user's roles and asking FeatureServiceCache
 * whether any of them matches the three names.
 */
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class HasAccessQueryHandler : IAsyncQueryHandler<HasAccessQuery, HasAccessQueryResponse>
    {
        /// <summary>
        /// The context is taken from the provider in the constructor and reused for every call on
        /// this instance.
        /// </summary>
        private readonly SecurityContext securityContext;
        private readonly HasAccessSpecification hasAccessSpecification;
        private readonly ISecurityQueryRepository securityQueryRepository;

        public HasAccessQueryHandler(ISecurityQueryRepository securityQueryRepository, ISecurityContextProvider securityContextProvider)
        {
            this.securityQueryRepository = securityQueryRepository;
            securityContext = securityContextProvider.GetSecurityContext();
            hasAccessSpecification = new HasAccessSpecification(securityQueryRepository, securityContextProvider);
        }

        public async Task<HasAccessQueryResponse> HandleAsync(HasAccessQuery query)
        {
            var resource = string.Format("{0}/{1}/{2}", query.ServiceName, query.ControllerName,
                query.ActionName);

            // A case-insensitive tenantadmin match grants access before validation or any
            // repository call.
            if (securityContext.Roles.Any(r => r.Equals("tenantadmin", System.StringComparison.InvariantCultureIgnoreCase)))
                return HasAccessQueryResponse.Create(securityContext.Roles,
                    securityContext.UserName, true, new[] { "ACCESS_GRANTED" }, resource);

            var validationResult = hasAccessSpecification.Validate(query);

            if (validationResult.IsValid)
            {
                // SelectMany flattens the FeatureIds of every returned map and keeps duplicates.
                // For example, maps with [f1,f2] and [f2,f3] give f1,f2,f2,f3.
                var roleFeatureMaps = await securityQueryRepository.GetRoleFeatureMaps(securityContext.Roles);

                var featureCodes = roleFeatureMaps.SelectMany(rfm => rfm.FeatureIds);

                // This is a static call on the same cache class that
                // RebuildFeatureServiceCacheQuery rebuilds.
                var someFeaturesAvailable = FeatureServiceCache.IsThereAnyFeatureFor(query.ServiceName,
                    query.ControllerName, query.ActionName, featureCodes);

                if (someFeaturesAvailable)
                    return HasAccessQueryResponse.Create(securityContext.Roles, securityContext.UserName, true,
                        new[] { "ACCESS_GRANTED" }, resource);
                return HasAccessQueryResponse.Create(securityContext.Roles, securityContext.UserName, false,
                    new[] { "ACCESS_DENIED" }, resource);
            }

            // When validation fails, the reply carries the validator's messages in place of
            // ACCESS_DENIED.
            var errorMessages = validationResult.Errors.Select(e => e.ErrorMessage);
            return HasAccessQueryResponse.Create(securityContext.Roles, securityContext.UserName, false,
                errorMessages, resource);
        }
    }
}
