/*
 * Reads the service's settings once from a name-value collection into read-only properties behind
 * IAppSettings, so code that takes the interface never touches the raw collection.
 */
using System.Collections.Specialized;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public interface IAppSettings
    {
        string ServiceName { get; }
        int AccessTokenExpireTimeSpanInMinute { get; }
        int DeviceTokenExpireInMinutes { get; }
        string ShortMessageServiceBaseUrl { get; }
    }

    public class AppSettings : IAppSettings
    {
        public AppSettings(NameValueCollection settings)
        {
            ServiceName = settings["ServiceName"];
            // int.Parse throws when either number key is missing or is not an integer, so a bad
            // setting stops construction; a missing string key just gives null.
            AccessTokenExpireTimeSpanInMinute = int.Parse(settings["AccessTokenExpireTimeSpanInMinute"]);
            DeviceTokenExpireInMinutes = int.Parse(settings["DeviceTokenExpireInMinutes"]);
            ShortMessageServiceBaseUrl = settings["ShortMessageServiceBaseUrl"];
        }

        public string ServiceName { get; private set; }
        public int AccessTokenExpireTimeSpanInMinute { get; private set; }
        public int DeviceTokenExpireInMinutes { get; private set; }
        public string ShortMessageServiceBaseUrl { get; private set; }
    }
}
