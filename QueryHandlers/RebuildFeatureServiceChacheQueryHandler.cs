/*
 * Two stateless handlers. Each rebuilds one static cache, FeatureServiceCache or AppFeatureCache,
 * and passes back the error messages that the rebuild returns.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RebuildFeatureServiceChacheQueryHandler : IQueryHandler<RebuildFeatureServiceCacheQuery, IEnumerable<string>>
    {
        public RebuildFeatureServiceChacheQueryHandler()
        {

        }

        public IEnumerable<string> Handle(RebuildFeatureServiceCacheQuery query)
        {
            // FeatureServiceCache is also queried by HasAccessQueryHandler. The messages are
            // returned exactly as received.
            var errorMessages = FeatureServiceCache.RebuildFeatureServiceCache();
            return errorMessages;
        }
    }

    public class RebuildAppFeatureChacheQueryHandler : IQueryHandler<RebuildAppFeatureCacheQuery, IEnumerable<string>>
    {
        public RebuildAppFeatureChacheQueryHandler()
        {

        }

        public IEnumerable<string> Handle(RebuildAppFeatureCacheQuery query)
        {
            // Follows the same pattern for AppFeatureCache; the query object itself is not read.
            var errorMessages = AppFeatureCache.RebuildAppFeatureCache();
            return errorMessages;
        }
    }
}
