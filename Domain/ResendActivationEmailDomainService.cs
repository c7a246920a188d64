/*
 * Resends account activation by loading the user by id and running the post-creation events of a
 * user service obtained from the provider.
 */
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using System.Threading.Tasks;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ResendActivationEmailDomainService : IAsyncDomainService<ResendActivationEmail>
    {
        private readonly IUserServiceProvider userServiceProvider;
        private readonly ISecurityCommandRepository securityCommandRepository;

        public ResendActivationEmailDomainService(ISecurityCommandRepository securityCommandRepository, IUserServiceProvider userServiceProvider)
        {
            this.userServiceProvider = userServiceProvider;
            this.securityCommandRepository = securityCommandRepository;
        }

        public async Task ProcessAsync(ResendActivationEmail entity)
        {
            User user = securityCommandRepository.GetUserById(entity.UserId);
            // The loaded user goes to HandlePostUserCreationEvents of the service that
            // GetUserService returns for 1; there is no separate resend path here.
            await userServiceProvider.GetUserService(1).HandlePostUserCreationEvents(user);
        }
    }
}
