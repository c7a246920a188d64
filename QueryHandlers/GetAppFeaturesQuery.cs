/*
 * A parameterless query returning a sequence of AppFeatures, each holding a feature id and name, a
 * parent feature id, and arrays of controller and action names.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetAppFeaturesQuery : IQuery<IEnumerable<AppFeatures>>
    {
    }

    public class AppFeatures
    {
        public string[] Actions { get; set; }
        public string[] Controllers { get; set; }
        public string FeatureId { get; set; }
        public string FeatureName { get; set; }
        public string ParentFeatureId { get; set; }
    }
}
