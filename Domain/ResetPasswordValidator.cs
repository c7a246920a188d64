/*
 * Validates a password reset: the recovery code must still be present in the key store, and the
 * new password must match the tenant's strength pattern. The tenant is looked up from the security
 * context once in the constructor, so every validation by an instance uses that tenant's pattern.
 * The two properties have separate rule chains, so a request can fail on both at once.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Oauth2.Entities;
using System.Text.RegularExpressions;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ResetPasswordValidator : AbstractValidator<ResetPassword>, ISpecification<ResetPassword>
    {
        private readonly IKeyStore keyStore;
        private readonly Tenant tenant;
        private readonly ISecurityCommandRepository securityCommandRepository;
        public ResetPasswordValidator(
          IKeyStore keyStore,
          ISecurityCommandRepository securityCommandRepository,
          ITenantRepository tenantRepository,
          ISecurityContextProvider securityContextProvider)
        {
            this.keyStore = keyStore;
            var request = securityContextProvider.GetSecurityContext();
            this.tenant = tenantRepository.GetTenantByID(request.TenantId);
            this.securityCommandRepository = securityCommandRepository;

            // A code absent from the key store is reported as expired, since the presence of the
            // key is the only test.
            RuleFor(u => u.RecoverAccountCode)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty()
                .WithMessage("Recover account code require")
                .Must(BeARegisteredRecoverAccountCode)
                .WithMessage("Request expired");

            RuleFor(u => u.NewPassword)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty()
                .WithMessage("New password require")
                .Must(BeAStrongPassword)
                .WithMessage("Password weak. Ensure at least one lower and upper case letter, one special character, one digit and minimum 8 characters length");
        }

        private bool BeARegisteredRecoverAccountCode(string recoverAccountCode)
        {
            var keyExists = keyStore.KeyExists(recoverAccountCode);
            return keyExists;
        }
        private bool BeAStrongPassword(string password)
        {
            // The tenant's regex alone decides strength. IsMatch succeeds on a match anywhere in
            // the password unless the pattern is anchored.
            var result = Regex.IsMatch(password, tenant.PasswordStrengthCheckerRegex);
            return result;
        }


        public ValidationResult IsSatisfiedBy(ResetPassword entity)
        {
            return Validate(entity);
        }
    }
}
