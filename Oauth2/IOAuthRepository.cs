/*
 * Store operations for OAuth log-in: checking a log-in and password within a tenant, finding that
 * user, and recording a successful log-in.
 */
using System.Threading.Tasks;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Security.Oauth2
{
    public interface IOAuthRepository
    {
        Task<User> LogInResourceOwner(string logIn, string password, string tenantId, string logInStrategy);
        User GetUserByUserName(string logIn, string tenantId, string logInStrategy);
        void UpdateUserLogInInformation(string userId, string tenantId);
    }
}
