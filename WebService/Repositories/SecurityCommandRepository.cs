/*
 * Performs the security commands' writes on the document store collections. Users and their role
 * maps are kept in step: removing a user removes its maps, and creating or removing a single
 * user-role map also edits the user's Roles array. When a map carries no role name, the name is
 * resolved from its role id. Most name lookups ignore case.
 */
using System;
using System.Linq;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Domain;

namespace Dalsalix.Zalvalor.Security.WebService
{
    public class SecurityCommandRepository : Repository, ISecurityCommandRepository
    {
        public SecurityCommandRepository(DocumentStore store)
            : base(store)
        {
        }

        public User GetUserById(string userId)
        {
            return Find<User>(Users, u => u.ItemId == userId);
        }

        public User GetUserByEmail(string email)
        {
            return Find<User>(Users, u => SameText(u.Email, email));
        }

        public bool EmailExist(string email)
        {
            return GetUserByEmail(email) != null;
        }

        public void UpdateUser(User user)
        {
            Replace(Users, user);
        }

        public void RemoveUser(User user)
        {
            // The user's Person record stays in place; only the user and its role maps are
            // removed.
            Remove<User>(Users, u => u.ItemId == user.ItemId);
            Remove<UserRoleMap>(UserRoleMaps, m => m.UserId == user.ItemId);
        }

        public Person GetPersonByIdentifier(string userId)
        {
            return Find<Person>(Persons, p => p.UserId == userId);
        }

        public void UpdatePerson(Person person)
        {
            Replace(Persons, person);
        }

        /// <summary>
        /// Does nothing when the user has no Person record.
        /// </summary>
        public void UpdatePersonsPhoneNumberAndCountryCode(string userId, string phoneNumber, string countryCode)
        {
            var person = GetPersonByIdentifier(userId);
            if (person != null)
            {
                person.PhoneNumber = phoneNumber;
                person.CountryCode = countryCode;
                UpdatePerson(person);
            }
        }

        public void ReMapUserRole(User user, string[] roles)
        {
            // All of the user's existing maps are removed first, so the result holds exactly one
            // map per entry in roles, duplicates included.
            Remove<UserRoleMap>(UserRoleMaps, m => m.UserId == user.ItemId);
            foreach (var role in roles)
            {
                // A role name missing from Roles still gets a map, with a null RoleId. The user's
                // Roles array is not changed here.
                var storedRole = Find<Role>(Roles, r => SameText(r.RoleName, role));
                Insert(UserRoleMaps, new UserRoleMap
                {
                    ItemId = Guid.NewGuid().ToString(),
                    UserId = user.ItemId,
                    UserName = user.UserName,
                    RoleName = role,
                    RoleId = storedRole == null ? null : storedRole.ItemId
                });
            }
        }

        public void CreateRole(Role role)
        {
            // A role that arrives with an ItemId keeps it; otherwise it gets a new GUID in the
            // default hyphenated form.
            role.ItemId = role.ItemId ?? Guid.NewGuid().ToString();
            Insert(Roles, role);
        }

        public bool RoleExists(string roleName)
        {
            return Find<Role>(Roles, r => SameText(r.RoleName, roleName)) != null;
        }

        public Role GetRoleById(string roleId)
        {
            return Find<Role>(Roles, r => r.ItemId == roleId);
        }

        public RoleFeatureMap GetRoleFeatureMapById(string itemId)
        {
            return Find<RoleFeatureMap>(RoleFeatureMaps, m => m.ItemId == itemId);
        }

        public RoleFeatureMap GetRoleFeatureMapByRoleNameCaseIgnored(string roleName)
        {
            // Uses exact, case-sensitive equality on RoleFeatureMapCaseIgnored, unlike the
            // SameText lookups.
            return Find<RoleFeatureMap>(RoleFeatureMaps, m => m.RoleFeatureMapCaseIgnored == roleName);
        }

        public void CreateRoleFeatureMap(RoleFeatureMap roleFeatureMap)
        {
            Insert(RoleFeatureMaps, roleFeatureMap);
        }

        public void UpdateRoleFeatureMap(RoleFeatureMap roleFeatureMap)
        {
            Replace(RoleFeatureMaps, roleFeatureMap);
        }

        public void RemoveRoleFeatureMap(string itemId)
        {
            Remove<RoleFeatureMap>(RoleFeatureMaps, m => m.ItemId == itemId);
        }

        /// <summary>Maps the role to the user and adds it to the user's roles, which the next log-in carries.</summary>
        public void CreateUserRoleMap(UserRoleMap userRoleMap)
        {
            // A missing user throws NullReferenceException at user.UserName, before the map is
            // inserted, so nothing is written.
            var user = GetUserById(userRoleMap.UserId);
            userRoleMap.ItemId = userRoleMap.ItemId ?? Guid.NewGuid().ToString();
            userRoleMap.RoleName = userRoleMap.RoleName ?? RoleNameOf(userRoleMap.RoleId);
            userRoleMap.UserName = user.UserName;
            Insert(UserRoleMaps, userRoleMap);
            // The map is stored first, then the user is saved with the added role.
            UserServiceBase.AddCustomRolesToUserRoleArray(user, new[] { userRoleMap.RoleName });
            UpdateUser(user);
        }

        /// <summary>Removes the map, by its ItemId or by user and role, and the role from the user's roles.</summary>
        public void RemoveUserRoleMap(UserRoleMap userRoleMap)
        {
            var roleName = userRoleMap.RoleName ?? RoleNameOf(userRoleMap.RoleId);
            // Example: ItemId m1 for user u1 and role Admin selects map m1, plus any other map of
            // u1 whose role name is admin in any case. A null ItemId selects by user and role
            // only.
            var maps = FindAll<UserRoleMap>(UserRoleMaps, m => (userRoleMap.ItemId != null && m.ItemId == userRoleMap.ItemId)
                || (m.UserId == userRoleMap.UserId && SameText(m.RoleName, roleName)));
            foreach (var map in maps)
            {
                Remove<UserRoleMap>(UserRoleMaps, m => m.ItemId == map.ItemId);
                var user = GetUserById(map.UserId);
                if (user != null)
                {
                    // Each removed map strips its own role name from that user's Roles, ignoring
                    // case.
                    user.Roles = user.Roles.Where(r => !SameText(r, map.RoleName)).ToArray();
                    UpdateUser(user);
                }
            }
        }

        /// <summary>
        /// Accepts either a role id or a role name. Id r1 of role Admin gives Admin, admin gives
        /// the stored Admin, and an unknown value comes back unchanged.
        /// </summary>
        private string RoleNameOf(string roleId)
        {
            var role = Find<Role>(Roles, r => r.ItemId == roleId || SameText(r.RoleName, roleId));
            return role == null ? roleId : role.RoleName;
        }
    }
}
