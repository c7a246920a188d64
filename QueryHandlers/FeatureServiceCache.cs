/*
 * Two in-memory caches over the stored features, both filled through the LoadFeatures delegate,
 * which must be set first. FeatureServiceCache indexes feature ids by service/controller/action
 * for access checks. AppFeatureCache keeps the feature list that GetAppFeaturesQueryHandler
 * returns. Each cache builds lazily on first read and can be rebuilt on demand; a failed rebuild
 * returns its error as messages and leaves the previous cache in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    /// <summary>
    /// A stored feature opens every pairing of its controllers with its actions under ServiceName.
    /// </summary>
    public class Feature
    {
        public string FeatureId { get; set; }
        public string FeatureName { get; set; }
        public string ParentFeatureId { get; set; }
        public string ServiceName { get; set; }
        public string[] Controllers { get; set; }
        public string[] Actions { get; set; }
    }

    /// <summary>The features that open each service/controller/action, built from the stored features.</summary>
    public static class FeatureServiceCache
    {
        /// <summary>
        /// Null until the first successful build, and replaced as a whole, never edited in place.
        /// </summary>
        private static Dictionary<string, HashSet<string>> featureIdsByResource;

        public static Func<IEnumerable<Feature>> LoadFeatures { get; set; }

        public static IEnumerable<string> RebuildFeatureServiceCache()
        {
            try
            {
                // Resource keys ignore case; feature ids inside each set are compared exactly.
                var featureIds = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                foreach (var feature in LoadFeatures())
                {
                    // Each controller is paired with each action. Example: controllers A and B
                    // with action Get under service Sec give the keys Sec/A/Get and Sec/B/Get. A
                    // null array adds nothing for that feature.
                    foreach (var controller in feature.Controllers ?? new string[0])
                    {
                        foreach (var action in feature.Actions ?? new string[0])
                        {
                            var resource = Resource(feature.ServiceName, controller, action);
                            if (!featureIds.ContainsKey(resource))
                            {
                                featureIds[resource] = new HashSet<string>();
                            }
                            featureIds[resource].Add(feature.FeatureId);
                        }
                    }
                }
                // The new index is swapped in only after the whole build succeeds. An unset
                // LoadFeatures or a loader that throws lands in the catch instead.
                featureIdsByResource = featureIds;
                return new string[0];
            }
            catch (Exception exception)
            {
                return new[] { exception.Message };
            }
        }

        /// <summary>
        /// Returns false when the cache cannot be built, the resource has no entry, or none of the
        /// given ids is in its set.
        /// </summary>
        public static bool IsThereAnyFeatureFor(string serviceName, string controllerName, string actionName, IEnumerable<string> featureIds)
        {
            if (featureIdsByResource == null)
            {
                RebuildFeatureServiceCache();
            }
            HashSet<string> resourceFeatureIds;
            return featureIdsByResource != null
                && featureIdsByResource.TryGetValue(Resource(serviceName, controllerName, actionName), out resourceFeatureIds)
                && featureIds.Any(resourceFeatureIds.Contains);
        }

        private static string Resource(string serviceName, string controllerName, string actionName)
        {
            return string.Format("{0}/{1}/{2}", serviceName, controllerName, actionName);
        }
    }

    /// <summary>The application's features as GetAppFeatures serves them, built from the stored features.</summary>
    public static class AppFeatureCache
    {
        private static List<AppFeatures> appFeatures;

        public static IEnumerable<string> RebuildAppFeatureCache()
        {
            try
            {
                // ServiceName is not copied into AppFeatures.
                appFeatures = FeatureServiceCache.LoadFeatures().Select(f => new AppFeatures
                {
                    FeatureId = f.FeatureId,
                    FeatureName = f.FeatureName,
                    ParentFeatureId = f.ParentFeatureId,
                    Controllers = f.Controllers,
                    Actions = f.Actions
                }).ToList();
                return new string[0];
            }
            catch (Exception exception)
            {
                return new[] { exception.Message };
            }
        }

        public static IEnumerable<AppFeatures> GetAppFeatures()
        {
            // Built once on first read; later calls return the same list until
            // RebuildAppFeatureCache runs again.
            if (appFeatures == null)
            {
                var errorMessages = RebuildAppFeatureCache();
                if (errorMessages.Any())
                {
                    // A failed first build throws, with the messages joined by spaces.
                    throw new InvalidOperationException(string.Join(" ", errorMessages));
                }
            }
            return appFeatures;
        }
    }
}
