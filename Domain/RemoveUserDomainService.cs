/*
 * Removes a user by passing the given User straight to the security command repository.
 */
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class RemoveUserDomainService : IDomainService<User>
    {
        private readonly ISecurityCommandRepository _securityRepository;

        public RemoveUserDomainService(ISecurityCommandRepository securityRepository)
        {
            _securityRepository = securityRepository;
        }
        /// <summary>
        /// No lookup or validation happens here; whatever RemoveUser does with the given object
        /// applies.
        /// </summary>
        public void Process(User user)
        {
            _securityRepository.RemoveUser(user);
        }
    }
}
