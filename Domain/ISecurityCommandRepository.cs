/*
 * Declares the write-side store operations that the security commands use on users, persons,
 * roles, role-feature maps and user-role maps. SecurityCommandRepository implements it over the
 * document store.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

    public interface ISecurityCommandRepository
    {
        User GetUserById(string userId);
        User GetUserByEmail(string email);
        bool EmailExist(string email);
        void UpdateUser(User user);
        void RemoveUser(User user);
        Person GetPersonByIdentifier(string userId);
        void UpdatePerson(Person person);
        void UpdatePersonsPhoneNumberAndCountryCode(string userId, string phoneNumber, string countryCode);
        /// <summary>
        /// Drops all of the user's role maps, then adds one map for each role name given.
        /// </summary>
        void ReMapUserRole(User user, string[] roles);
        void CreateRole(Role role);
        bool RoleExists(string roleName);
        Role GetRoleById(string roleId);
        RoleFeatureMap GetRoleFeatureMapById(string itemId);
        RoleFeatureMap GetRoleFeatureMapByRoleNameCaseIgnored(string roleName);
        void CreateRoleFeatureMap(RoleFeatureMap roleFeatureMap);
        void UpdateRoleFeatureMap(RoleFeatureMap roleFeatureMap);
        void RemoveRoleFeatureMap(string itemId);
        void CreateUserRoleMap(UserRoleMap userRoleMap);
        void RemoveUserRoleMap(UserRoleMap userRoleMap);
    }
}
