/*
 * Creates a role by passing it straight to the security command repository.
 */
namespace Dalsalix.Zalvalor.Security.Domain
{
    using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
    using Dalsalix.AppSuite.Logger;
    using Dalsalix.Zalvalor.Infrastructure;

    public class CreateRoleDomainService : IDomainService<Role>
    {
        private readonly ISecurityCommandRepository _securityRepository;
        private readonly IECAPLogger zalvalorLogger;

        public CreateRoleDomainService(ISecurityCommandRepository securityRepository, IECAPLogger zalvalorLogger)
        {
            _securityRepository = securityRepository;
            this.zalvalorLogger = zalvalorLogger;
        }

        public void Process(Role role)
        {
            // No validation, defaults or duplicate check happen here; the role reaches the
            // repository as received.
            _securityRepository.CreateRole(role);
        }
    }
}
