/*
 * Answers the query from AppFeatureCache, which builds on first use. The query's contents are not
 * read.
 */
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public partial class GetAppFeaturesQueryHandler
    {
        public IEnumerable<AppFeatures> Handle(GetAppFeaturesQuery query)
        {
            return AppFeatureCache.GetAppFeatures();
        }
    }
}
