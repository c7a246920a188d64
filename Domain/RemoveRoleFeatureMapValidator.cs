/*
 * Checks that a role-feature mapping to be removed has an item id that refers to a mapping present
 * in the security command repository. The rule is set up in the constructor, and IsSatisfiedBy
 * runs it through Validate, returning every failure message.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Oauth2.Entities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class RemoveRoleFeatureMapValidator : AbstractValidator<RoleFeatureMap>, ISpecification<RoleFeatureMap>
    {
        private readonly ISecurityCommandRepository securityRepository;
        public RemoveRoleFeatureMapValidator(ISecurityCommandRepository securityRepository)
        {
            this.securityRepository = securityRepository;

            RuleFor(r => r.ItemId)
                .NotEmpty()
                .WithMessage("Role feature id require")
                .Must(BeAnExistingRoleFeatureMap)
                .WithMessage("Role feature map does not exist");
        }
        /// <summary>
        /// Any non-null result for the id counts as an existing mapping.
        /// </summary>
        private bool BeAnExistingRoleFeatureMap(string roleFeatureMapId)
        {
            var item = this.securityRepository.GetRoleFeatureMapById(roleFeatureMapId);
            return item != null;
        }

        public ValidationResult IsSatisfiedBy(RoleFeatureMap entity)
        {
            return Validate(entity);
        }
    }
   
}
