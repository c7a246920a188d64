/*
 * Defines the data lookups the security query handlers and access validators depend on: users,
 * roles, role-feature maps and access checks, with some calls asynchronous.
 */
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public interface ISecurityQueryRepository
    {
        Task<List<RoleFeatureMap>> GetRoleFeatureMaps(string[] roles);
        GetUsersQueryResponse GetUsers(GetUsersQuery query);
        User ExternalLogIn(string userName, string password);
        /// <summary>
        /// The access validators treat a null result as an unknown user.
        /// </summary>
        User GetUserByUserName(string userName);
        /// <summary>
        /// EmailAvailableQueryHandler reads true as meaning the address is already in use.
        /// </summary>
        bool IsMailAvailable(string p);
        bool UpdateFirstTimeLogin(User user);
        User GetExternalUserByExternalUserId(string externalUserId);
        GetUserByIdQueryResponse GetUserById(string userId);
        User GetUserByEmail(string email);
        bool RoleExists(string roleName);
        IEnumerable<Role> GetRoles();
        Task<bool> HasAccess(string resource, string[] roles);
        Task<User> GetLoggedInUserAsync(string userId);
    }
}
