/*
 * Two parameterless queries, each asking for a cache rebuild and answered with a sequence of error
 * messages.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RebuildFeatureServiceCacheQuery : IQuery<IEnumerable<string>>
    {
    }

    public class RebuildAppFeatureCacheQuery : IQuery<IEnumerable<string>>
    {
    }
}
