/*
 * Creates users who arrive through social login and reports them as self sign-up. CreateUser
 * capitalizes the first letter of each name and builds DisplayName when it is blank. It hashes the
 * password with the common salt plus ItemId, marks the user active, grants read access to the
 * user's own id, and then calls the base class. The overrides map the user to the "appuser" and
 * "anonymous" roles and record a PlatformUserIdentifier that links the platform and external
 * provider id to the ItemId. No activation mail is sent.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.PlatformSpecific;
using Dalsalix.AppSuite.Logger;
using Dalsalix.AppSuite.RowLevelSecurity.Contracts;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.MailService.Driver;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class SocialLogInUserService : UserServiceBase
    {
        private readonly IPasswordUtility passwordUtil;
        private readonly IMailServiceClient mailServiceClient;
        private readonly ITenantRepository tenantRepository;
        private readonly IKeyStore keyStore;
        private readonly IECAPLogger zalvalorLogger;

        public override RegisteredBy RegisteredBy
        {
            get { return RegisteredBy.SelfSignUp; }
        }

        public SocialLogInUserService(IKeyStore keyStore, ITenantRepository tenantRepository, IPasswordUtility passwordUtil,
            IMailServiceClient mailServiceClient, IUserRepository userRepository, ISecurityContextProvider securityContextProvider,
            IPasswordUtility passwordUtility, IECAPLogger zalvalorLogger, IRowLevelSecurityHandler rowLevelSecurityHandler, IRowLevelSecurityRepository rowLevelSecurityRepository)
            : base(userRepository, securityContextProvider, passwordUtility, rowLevelSecurityHandler, rowLevelSecurityRepository)
        {
            this.passwordUtil = passwordUtil;
            this.mailServiceClient = mailServiceClient;
            this.tenantRepository = tenantRepository;
            this.keyStore = keyStore;
            this.zalvalorLogger = zalvalorLogger;
        }

        public override void CreateUser(User user)
        {
            // Only the first character is upper-cased and the rest is kept as it is: "ann" becomes
            // "Ann", and "mARY" becomes "MARY".
            if(!string.IsNullOrWhiteSpace(user.FirstName)) 
                user.FirstName = user.FirstName.First().ToString().ToUpper() + (user.FirstName.Length > 1 ? user.FirstName.Substring(1) : string.Empty);  

            if (!string.IsNullOrWhiteSpace(user.LastName))
                user.LastName = user.LastName.First().ToString().ToUpper() + (user.LastName.Length > 1 ? user.LastName.Substring(1) : string.Empty);  

            if (string.IsNullOrWhiteSpace(user.DisplayName))
            {
                // Built from the already capitalized names. Example: FirstName null and LastName
                // "Smith" give " Smith". Its first character is a space, so the capitalizing step
                // leaves it unchanged.
                user.DisplayName = string.Format("{0} {1}", user.FirstName, user.LastName);
                user.DisplayName = user.DisplayName.First().ToString().ToUpper() + (user.DisplayName.Length > 1 ? user.DisplayName.Substring(1) : string.Empty);
            }

            // The salt includes ItemId, so ItemId must be set before this point. Whatever Password
            // the caller supplied is replaced by its hash.
            var salt = passwordUtility.GetSalt("CommonSalt") + user.ItemId;
            user.Password = passwordUtility.Hash(user.Password, salt);

            user.Active = true;
            // Only read rights are set here. Update and delete lists keep whatever the incoming
            // user carried.
            user.IdsAllowedToRead = new[] { user.ItemId };

            base.CreateUser(user);
        }

        /// <summary>
        /// Writes two separate role maps, each with its own new GUID ItemId.
        /// </summary>
        public override void CreateUserRoleMap(User user)
        {
            // appuser role mapping
            var userRoleMap1 = new UserRoleMap()
            {
                UserName = user.UserName,
                RoleName = "appuser",
                ItemId = Guid.NewGuid().ToString(),
                UserId = user.ItemId
            };
            userRepository.CreateUserRoleMap(userRoleMap1);


            // anonymous role mapping
            var userRoleMap = new UserRoleMap()
            {
                UserName = user.UserName,
                RoleName = "anonymous",
                ItemId = Guid.NewGuid().ToString(),
                UserId = user.ItemId
            };

            userRepository.CreateUserRoleMap(userRoleMap);
        }

        public override void CreatePlatformUserIdentifier(User user)
        {
            // CreatedBy and LastUpdatedBy come from the caller's security context held by the base
            // class. The two UtcNow reads are separate calls, so they can differ slightly.
            var platformUserIdentifier = new PlatformUserIdentifier()
            {
                Platform = user.Platform,
                ZalvalorUserId = user.ItemId,
                ExternalUserIdentifier = user.ExternalProviderUserId,
                ItemId = Guid.NewGuid().ToString(),
                TenantId = user.TenantId,
                CreateDate = DateTime.UtcNow,
                CreatedBy = securityContext.UserId,
                LastUpdateDate = DateTime.UtcNow,
                LastUpdatedBy = securityContext.UserId
            };

            userRepository.CreatePlatformUserIdentifier(platformUserIdentifier);
        }

        public override Task HandlePostUserCreationEvents(User user)
        {
            return null;
        }
    }
}
