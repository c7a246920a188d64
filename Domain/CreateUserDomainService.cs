/*
 * Creates a user by handing it to a user service chosen by the user's RegisteredBy value.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.Zalvalor.Infrastructure;
    using Dalsalix.AppSuite.Common;
    using Newtonsoft.Json;
    using Dalsalix.AppSuite.Logger;
    public class CreateUserDomainService : IDomainService<User>
    {
        private readonly IUserServiceProvider userServiceProvider;
        private readonly IKeyStore keyStore;
        private readonly IMailClient mailClient;
        private readonly ITenantRepository tenantRepository;
        private readonly ISecurityCommandRepository securityRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public CreateUserDomainService(IUserServiceProvider userServiceProvider, ISecurityCommandRepository securityRepository
            , IMailClient mailClient, IKeyStore keyStore, ITenantRepository tenantRepository, ISecurityContextProvider securityContextProvider)
        {
            this.keyStore = keyStore;
            this.mailClient = mailClient;
            this.tenantRepository = tenantRepository;
            this.securityRepository = securityRepository;
            this.securityContextProvider = securityContextProvider;
            this.userServiceProvider = userServiceProvider;
        }

        public void Process(User user)
        {
            // The provider picks the service from RegisteredBy, so how the user is created depends
            // on that value; this class only delegates and saves or mails nothing itself.
            var service = this.userServiceProvider.GetUserService(user.RegisteredBy);
            // Any exception from Create propagates to the caller unchanged.
            service.Create(user);
        }
    }
}
