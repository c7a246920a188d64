/*
 * Validates a new Role's name. The name is required, must not already exist in the repository, and
 * must not be one of six built-in names compared case-insensitively. The chain stops at its first
 * failing step.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using System;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class CreateRoleValidator : AbstractValidator<Role>, ISpecification<Role>
    {
        private readonly ISecurityCommandRepository securityRepository;

        public CreateRoleValidator(ISecurityCommandRepository securityRepository)
        {
            this.securityRepository = securityRepository;

            // Steps run in order, so a built-in name that is already stored reports the "already
            // exist" message rather than a built-in message.
            RuleFor(r => r.RoleName).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty()
                .WithMessage("Role name require")
                .Must(NotBeAnExistingOne).WithMessage("Role with same name already exist")
                .Must(NotBeAnExistingOne).WithMessage("Built in role name is not allowed")
                .Must(NotBeABuiltInRole).WithMessage("Role name cannot be a built in role");
        }

        /// <summary>
        /// Relies on the repository's RoleExists lookup, and how it matches case is decided there.
        /// </summary>
        private bool NotBeAnExistingOne(string roleName)
        {
            var exists = securityRepository.RoleExists(roleName);
            return !exists;
        }

        /// <summary>
        /// Example: "TenantAdmin" matches "tenantadmin" while ignoring case, so the check returns
        /// false.
        /// </summary>
        private bool NotBeABuiltInRole(string roleName)
        {
            // list of built in role to exclude
            if (roleName.Equals("admin", System.StringComparison.InvariantCultureIgnoreCase) ||
               roleName.Equals("anonymous", System.StringComparison.InvariantCultureIgnoreCase) ||
               roleName.Equals("appuser", System.StringComparison.InvariantCultureIgnoreCase) ||
               roleName.Equals("dataadmin", System.StringComparison.InvariantCultureIgnoreCase) ||
               roleName.Equals("tenantadmin", System.StringComparison.InvariantCultureIgnoreCase) ||
               roleName.Equals("tenantmanager", System.StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public ValidationResult IsSatisfiedBy(Role entity)
        {
            return Validate(entity);
        }
    }
}
