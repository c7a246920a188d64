/*
 * Validates a request to resend an activation email. The user id must be non-null, non-empty and
 * belong to a stored user, and the caller must hold an administrator role. StopOnFirstFailure
 * makes these checks run in order, so the repository is only queried for a non-empty id and the
 * role check only runs for an existing user. The security context is read at validation time, not
 * in the constructor.
 */
using System.Linq;
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Oauth2.Entities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ResendActivationEmailValidator:AbstractValidator<ResendActivationEmail>, ISpecification<ResendActivationEmail>
    {
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly ISecurityCommandRepository securityCommandRepository;
        public ResendActivationEmailValidator(
            ISecurityCommandRepository securityCommandRepository,
            ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
            this.securityCommandRepository = securityCommandRepository;

            RuleFor(u => u.UserId)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty()
                .WithMessage("User id require")
                .Must(BeAExistingUser)
                .WithMessage("User not registered")
                .Must(ResenderNeedsToBeAnAdministrator)
                .WithMessage("Only an administrator can resend activation email");
        }
        /// <summary>
        /// Roles are lowercased and matched exactly against "admin" and "superadmin", so ["Editor",
        /// "Admin"] passes while ["Administrator"] fails.
        /// </summary>
        private bool ResenderNeedsToBeAnAdministrator(string userId)
        {
            var resender = securityContextProvider.GetSecurityContext();

            var isAdministrator = resender.Roles.Select(r=>r.ToLower()).Contains("admin") || resender.Roles.Select(r=>r.ToLower()).Contains("superadmin");

            return isAdministrator;
        }
        /// <summary>
        /// Any non-null user from the repository counts as registered.
        /// </summary>
        private bool BeAExistingUser(string userId)
        {
            var user = securityCommandRepository.GetUserById(userId);

            return user != null;
        }
       

        public ValidationResult IsSatisfiedBy(ResendActivationEmail entity)
        {
            return Validate(entity);
        }
    }
}
