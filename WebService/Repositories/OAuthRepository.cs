/*
 * Implements the OAuth store operations over the document store. It finds a tenant's user by user
 * name or email according to the log-in strategy, checks the password with the base class's salted
 * hash comparison, and updates the log-in counters after a successful log-in.
 */
using System;
using System.Threading.Tasks;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Oauth2;
using Newtonsoft.Json;

namespace Dalsalix.Zalvalor.Security.WebService
{
    public class OAuthRepository : Repository, IOAuthRepository
    {
        private readonly IPasswordUtility passwordUtility;

        public OAuthRepository(DocumentStore store, IPasswordUtility passwordUtility)
            : base(store)
        {
            this.passwordUtility = passwordUtility;
        }

        public Task<User> LogInResourceOwner(string logIn, string password, string tenantId, string logInStrategy)
        {
            var user = GetUserByUserName(logIn, tenantId, logInStrategy);
            // A missing user and a wrong password both give null, so the caller cannot tell the
            // two apart.
            return Task.FromResult(user != null && IsPasswordOf(user, password, passwordUtility) ? user : null);
        }

        /// <summary>The tenant's user by user name where the tenant logs in ByUserName, otherwise by email.</summary>
        public User GetUserByUserName(string logIn, string tenantId, string logInStrategy)
        {
            // Only the exact, case-sensitive value ByUserName selects the user name; any other
            // value, null included, searches by email.
            var byUserName = logInStrategy == "ByUserName";
            return Find<User>(Users, u => u.TenantId == tenantId && SameText(byUserName ? u.UserName : u.Email, logIn));
        }

        public void UpdateUserLogInInformation(string userId, string tenantId)
        {
            // A copy: the stored user, as read before this log-in, is what the token endpoint answers.
            var user = JsonConvert.DeserializeObject<User>(JsonConvert.SerializeObject(Find<User>(Users, u => u.ItemId == userId && u.TenantId == tenantId)));
            // When no user is stored, SerializeObject gives the text null, which deserializes back
            // to null, so nothing is written.
            if (user != null)
            {
                user.LogInCount++;
                user.LastLogInTime = DateTime.UtcNow;
                user.EverLoggedIn = true;
                Replace(Users, user);
            }
        }
    }
}
