/*
 * Holds one user service per registration path and returns the one matching a numeric RegisteredBy
 * value. All services are built in the constructor from the same dependencies and reused for every
 * lookup.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.Logger;
using Dalsalix.AppSuite.RowLevelSecurity.Contracts;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.MailService.Driver;
using System.Collections.Generic;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class UserServiceProvider : IUserServiceProvider
    {
        /// <summary>
        /// Keyed by the integer value of RegisteredBy.
        /// </summary>
        Dictionary<int, UserServiceBase> userServices;

        public UserServiceProvider(IKeyStore keyStore, ITenantRepository tenantRepository, IPasswordUtility passwordUtil, IMailServiceClient mailServiceClient,
                IUserRepository userRepository,
            ISecurityContextProvider securityContextProvider, IPasswordUtility passwordUtility, IECAPLogger zalvalorLogger
            , IRowLevelSecurityHandler rowLevelSecurityHandler, IRowLevelSecurityRepository rowLevelSecurityRepository)
        {
            // Each service calls GetSecurityContext in its base constructor, so all three use the
            // context that was current when this provider was built.
            userServices = new Dictionary<int, UserServiceBase>
            {
                { (int)RegisteredBy.SelfSignUp, new SelfSignupUserService(keyStore, tenantRepository, passwordUtil, mailServiceClient,userRepository, securityContextProvider, passwordUtility, zalvalorLogger, rowLevelSecurityHandler, rowLevelSecurityRepository) },
                { (int)RegisteredBy.AdminCommand, new AdminCommandUserService(keyStore, tenantRepository, passwordUtil, mailServiceClient,userRepository, securityContextProvider, passwordUtility, zalvalorLogger, rowLevelSecurityHandler, rowLevelSecurityRepository) },
                { (int)RegisteredBy.SocialLogIn, new SocialLogInUserService(keyStore, tenantRepository, passwordUtil, mailServiceClient,userRepository, securityContextProvider, passwordUtility, zalvalorLogger
                    , rowLevelSecurityHandler, rowLevelSecurityRepository) },
            };
        }

        /// <summary>
        /// For example, (int)RegisteredBy.SelfSignUp returns the shared SelfSignupUserService. A
        /// value with no entry throws KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public UserServiceBase GetUserService(int registeredBy)
        {
            return userServices[registeredBy];
        }
    }
}
