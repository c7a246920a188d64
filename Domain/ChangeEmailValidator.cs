/*
 * Validates a ChangeEmail request. The user id must name an existing user. The current email must
 * be present, equal the caller's security-context email, equal the stored user's email, and differ
 * from the new email. The new email must not belong to any existing account. Each property chain
 * stops at its first failure, but the three chains run independently. All email comparisons use
 * string.Equals, so they are ordinal and case-sensitive.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ChangeEmailValidator : AbstractValidator<ChangeEmail>, ISpecification<ChangeEmail>
    {
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly ISecurityCommandRepository securityCommandRepository;

        public ChangeEmailValidator(ISecurityCommandRepository securityCommandRepository, ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
            this.securityCommandRepository = securityCommandRepository;

            RuleFor(u => u.UserId).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty()
                .WithMessage("User id require")
                .Must(BeAExistingUser).WithMessage("User not registered");

            RuleFor(u => u.CurrentEmail).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty()
                .WithMessage("Current email require")
                .Must(MatchTheSecurityContextEmail).WithMessage("Email in the security context does not match with the provided current email")
                .Must(MatchTheUsersEmail).WithMessage("Current email is not belong to the user")
                .Must(NotBeSameAsNewEmail).WithMessage("Current email should not be the new email");

            RuleFor(u => u.NewEmail).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty()
                .WithMessage("New email require")
                .Must(NotBeAnExistingEmail).WithMessage("An account with the new email already exists");
        }

        /// <summary>
        /// Passes only when the repository reports no account for the new email.
        /// </summary>
        private bool NotBeAnExistingEmail(string newEmail)
        {
            var emailExist = securityCommandRepository.EmailExist(newEmail);
            return emailExist == false;
        }

        /// <summary>
        /// Compares fields of the whole request. If NewEmail is null, Equals returns false, so this
        /// predicate passes and the NewEmail rule reports the missing value instead.
        /// </summary>
        private bool NotBeSameAsNewEmail(ChangeEmail changeEmail, string currentEmail)
        {
            return !changeEmail.CurrentEmail.Equals(changeEmail.NewEmail);
        }

        private bool MatchTheUsersEmail(ChangeEmail changeEmail, string currentEmail)
        {
            // Loads the user again, because this chain does not depend on the UserId chain. An
            // unknown or missing UserId makes this check fail.
            var user = securityCommandRepository.GetUserById(changeEmail.UserId);
            if (user == null)
            {
                return false;
            }

            return user.Email.Equals(currentEmail);
        }

        private bool MatchTheSecurityContextEmail(string currentEmail)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            // Compares against the email of the caller's security context, so the request must
            // come from the user whose email it names.
            return securityContext.Email.Equals(currentEmail);
        }

        private bool BeAExistingUser(string userId)
        {
            var user = securityCommandRepository.GetUserById(userId);
            return user != null;
        }

        public ValidationResult IsSatisfiedBy(ChangeEmail entity)
        {
            return Validate(entity);
        }
    }
}
