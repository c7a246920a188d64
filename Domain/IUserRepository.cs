/*
 * Declares the store operations for creating a user and its related records: role map, platform
 * identifier, person, user-person connection and profile. It also has lookups by id, user name and
 * email, a country lookup by code, and an asynchronous language change.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.PlatformSpecific;
    using System.Threading.Tasks;

    public interface IUserRepository
    {
        void CreateUser(User user);
        void CreateUserRoleMap(UserRoleMap userRoleMap);
        void CreatePlatformUserIdentifier(PlatformUserIdentifier platformUserIdentifier);
        void CreatePerson(Person person);
        void CreateUserPersonConnection(Connection connection);
        void CreateProfile(UserProfile profile);
        User GetUserByItemId(string itemId);
        User GetUserByUserName(string userName);
        bool EmailExist(string email);
        CountryInfo GetCountryByCode(string countryCode);
        Task<bool> ChangeLanguageAsync(string userId, string language);
    }
}
