/*
 * Decides whether a user may be removed. The item id must be present and name a stored user, and
 * the caller in the current security context must hold an administrator role. The checks run in
 * that order and stop at the first failure, so a missing user is reported before any permission
 * problem. IsSatisfiedBy returns the full FluentValidation result.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using System.Linq;
using Dalsalix.Zalvalor.Security.Oauth2.Entities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class RemoveUserValidator : AbstractValidator<User>, ISpecification<User>
    {
        private readonly ISecurityCommandRepository securityRepository;
        private readonly ISecurityContextProvider securityContextProvider;
        public RemoveUserValidator(
            ISecurityCommandRepository securityRepository, ISecurityContextProvider securityContextProvider)
        {
            this.securityRepository = securityRepository;
            this.securityContextProvider = securityContextProvider;

            RuleFor(r=>r.ItemId)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotEmpty()
                .WithMessage("User id require")
                .Must(BeAnExistingUser)
                .WithMessage("User does not exist")
                .Must(RemoverNeedsToBeAnAdministrator)
                .WithMessage("Only an administrator can delete users");
        }

        /// <summary>
        /// The result depends only on the caller's roles, not on the id passed in. Roles are
        /// lowercased before an exact match, so "Admin" or "SUPERADMIN" pass while "Administrator"
        /// does not.
        /// </summary>
        private bool RemoverNeedsToBeAnAdministrator(string userId)
        {
            var remover = securityContextProvider.GetSecurityContext();

            var isAdministrator = remover.Roles.Select(r=>r.ToLower()).Contains("admin") || remover.Roles.Select(r=>r.ToLower()).Contains("superadmin");

            return isAdministrator;
        }

        private bool BeAnExistingUser(string userid)
        {
            var user = securityRepository.GetUserById(userid);
            return user != null;
        }

        public ValidationResult IsSatisfiedBy(User entity)
        {
            return Validate(entity);
        }
    }
}
