/*
 * Checks that a user-to-role mapping names a role and a user that both exist, by asking the
 * security command repository for each id. The rules are registered in the constructor, and
 * IsSatisfiedBy runs them all through FluentValidation's Validate, returning the full result with
 * every failed message.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Oauth2.Entities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class CreateUserRoleMapValidator : AbstractValidator<UserRoleMap>, ISpecification<UserRoleMap>
    {
        private readonly ISecurityCommandRepository securityRepository;
        public CreateUserRoleMapValidator(ISecurityCommandRepository securityRepository)
        {
            this.securityRepository = securityRepository;

            // No cascade mode is set, so the existence check still runs after NotEmpty fails, and
            // an empty role id can report both messages.
            RuleFor(r => r.RoleId)
                .NotEmpty()
                .WithMessage("Role id require")
                .Must(BeAnExistingRole)
                .WithMessage("Role does not exist");

            RuleFor(r=>r.UserId)
                .NotEmpty()
                .WithMessage("User id require")
                .Must(BeAnExistingUser)
                .WithMessage("User does not exist");

        }

        private bool BeAnExistingRole(string roleId)
        {
            var role = securityRepository.GetRoleById(roleId);
            return role != null;
        }

        private bool BeAnExistingUser(string userId)
        {
            var user = securityRepository.GetUserById(userId);
            return user != null;
        }

        public ValidationResult IsSatisfiedBy(UserRoleMap entity)
        {
            return Validate(entity);
        }
    }
}
