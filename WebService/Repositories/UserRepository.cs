/*
 * Creates and reads user-related records in the document store through the Repository base class:
 * users, role maps, platform identifiers, persons, user-person connections, profiles and
 * countries. Each create call inserts into its own collection. Some collections are named by
 * base-class constants and some by literal names.
 */
using System;
using System.Threading.Tasks;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.PlatformSpecific;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Domain;

namespace Dalsalix.Zalvalor.Security.WebService
{
    public class UserRepository : Repository, IUserRepository
    {
        public UserRepository(DocumentStore store)
            : base(store)
        {
        }

        public void CreateUser(User user)
        {
            // Only an unset date, DateTime.MinValue, is replaced with the current UTC time; a date
            // the caller set is kept.
            if (user.CreateDate == default(DateTime))
            {
                user.CreateDate = DateTime.UtcNow;
            }
            Insert(Users, user);
        }

        public void CreateUserRoleMap(UserRoleMap userRoleMap)
        {
            Insert(UserRoleMaps, userRoleMap);
        }

        public void CreatePlatformUserIdentifier(PlatformUserIdentifier platformUserIdentifier)
        {
            Insert("PlatformUserIdentifiers", platformUserIdentifier);
        }

        public void CreatePerson(Person person)
        {
            Insert(Persons, person);
        }

        public void CreateUserPersonConnection(Connection connection)
        {
            Insert("Connections", connection);
        }

        public void CreateProfile(UserProfile profile)
        {
            Insert("UserProfiles", profile);
        }

        public User GetUserByItemId(string itemId)
        {
            return Find<User>(Users, u => u.ItemId == itemId);
        }

        public User GetUserByUserName(string userName)
        {
            return Find<User>(Users, u => SameText(u.UserName, userName));
        }

        public bool EmailExist(string email)
        {
            // True when any stored user's email matches under SameText, whichever user that is.
            return Find<User>(Users, u => SameText(u.Email, email)) != null;
        }

        public CountryInfo GetCountryByCode(string countryCode)
        {
            return Find<CountryInfo>("Countries", c => SameText(c.Code, countryCode));
        }

        /// <summary>
        /// Runs synchronously and returns a finished task: false when no user has that ItemId;
        /// otherwise the language is changed, the stored user is replaced, and the result is true.
        /// </summary>
        public Task<bool> ChangeLanguageAsync(string userId, string language)
        {
            var user = GetUserByItemId(userId);
            if (user == null)
            {
                return Task.FromResult(false);
            }
            user.Language = language;
            Replace(Users, user);
            return Task.FromResult(true);
        }
    }
}
