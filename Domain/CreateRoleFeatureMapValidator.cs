/*
 * Requires that a role-to-feature mapping names a role and maps at least one feature, and exposes
 * this check through ISpecification.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class CreateRoleFeatureMapValidator : AbstractValidator<RoleFeatureMap>, ISpecification<RoleFeatureMap>
    {
        public CreateRoleFeatureMapValidator()
        {
            RuleFor(r => r.RoleName).NotEmpty().NotNull().WithMessage("Role name require");
            // NotEmpty on a collection fails when it is null or has no items.
            RuleFor(r => r.FeatureIds).NotEmpty().WithMessage("No features mapped");
        }

        public ValidationResult IsSatisfiedBy(RoleFeatureMap entity)
        {
            return Validate(entity);
        }
    }
}
