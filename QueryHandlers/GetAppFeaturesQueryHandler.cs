/*
 * Handles GetAppFeaturesQuery through the security query repository, which the constructor
 * receives and keeps.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public partial class GetAppFeaturesQueryHandler : IQueryHandler<GetAppFeaturesQuery, IEnumerable<AppFeatures>>
    {
        private readonly ISecurityQueryRepository securityQueryRepository;

        /// <summary>
        /// The class is declared partial, and the injected repository is its only state.
        /// </summary>
        public GetAppFeaturesQueryHandler(ISecurityQueryRepository securityQueryRepository)
        {
            this.securityQueryRepository = securityQueryRepository;
        }
    }

}
