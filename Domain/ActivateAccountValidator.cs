/*
 * Checks an account activation request against the current tenant's settings and a key store
 * entry, using FluentValidation rules. The constructor loads the tenant once from the security
 * context, so every rule run by this instance uses that same tenant. The activation code chain
 * stops at its first failure. The code must be present and must exist as a key in the key store.
 * After that, two predicates read the serialized user stored under the key and reload that user
 * from the command repository. They require a phone number and a known country code only when both
 * the tenant and the user have two-factor enabled. The new password must match the tenant's regex.
 */
using System.Text.RegularExpressions;
using FluentValidation;
using FluentValidation.Results;
using Newtonsoft.Json;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ActivateAccountValidator : AbstractValidator<ActivateAccount>, ISpecification<ActivateAccount>
    {
        /// <summary>
        /// Resolved once in the constructor from the caller's TenantId. It can be null when the
        /// repository finds no tenant, and the two-factor predicates then treat two-factor as off.
        /// </summary>
        private readonly Tenant tenant;
        private readonly IKeyStore keyStore;
        private readonly IUserRepository userRepository;
        private readonly ISecurityCommandRepository securityCommandRepository;

        public ActivateAccountValidator(IKeyStore keyStore, ISecurityCommandRepository securityCommandRepository, ITenantRepository tenantRepository, ISecurityContextProvider securityContextProvider, IUserRepository userRepository)
        {
            this.keyStore = keyStore;
            this.userRepository = userRepository;
            this.securityCommandRepository = securityCommandRepository;

            var securityContext = securityContextProvider.GetSecurityContext();
            tenant = tenantRepository.GetTenantByID(securityContext.TenantId);

            // Because of StopOnFirstFailure, the two-factor predicates run only after KeyExists
            // has succeeded. Their string argument receives the AccountActivationCode value, while
            // the phone number and country code are read from the whole request object.
            RuleFor(u => u.AccountActivationCode).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty()
                .WithMessage("Recover account code require")
                .Must(BeARegisteredRecoverAccountCode).WithMessage("Request expired")
                .Must(ThePhoneNumberBeValidatedAgainstTenantTwoFactorRequirements).WithMessage("Phone number require")
                .Must(TheCountryCodeBeValidatedAgainstTenantTwoFactorRequirements).WithMessage("Country code require");
            // A null or empty password stops the chain, so the regex check never sees it.
            RuleFor(u => u.NewPassword).Cascade(CascadeMode.StopOnFirstFailure).NotNull().NotEmpty().WithMessage("New password require")
                .Must(BeAStrongPassword).WithMessage("Password weak. Ensure at least one lower and upper case letter, one special character, one digit and minimum 8 characters length");
        }

        /// <summary>
        /// Returns true when the key has no stored value or two-factor is not required for both
        /// tenant and user. Otherwise it needs a non-blank CountryCode that the repository resolves
        /// to a country. Example: tenant and user both enabled and CountryCode "  " gives false,
        /// which reports "Country code require".
        /// </summary>
        private bool TheCountryCodeBeValidatedAgainstTenantTwoFactorRequirements(ActivateAccount activateAccount, string countryCode)
        {
            var serilizedUser = keyStore.GetValue(activateAccount.AccountActivationCode);
            if (!string.IsNullOrEmpty(serilizedUser))
            {
                var user = JsonConvert.DeserializeObject<User>(serilizedUser);
                // The stored JSON supplies only ItemId, so the TwoFactorEnabled flag comes from
                // the repository copy and not from the snapshot.
                user = securityCommandRepository.GetUserById(user.ItemId);

                var selfUserSignUpTwoFactorEnabled = tenant != null && tenant.TwoFactorEnabled && user.TwoFactorEnabled;
                if (selfUserSignUpTwoFactorEnabled)
                {
                    if (string.IsNullOrWhiteSpace(activateAccount.CountryCode))
                    {
                        return false;
                    }

                    var country = userRepository.GetCountryByCode(activateAccount.CountryCode);
                    if (country == null)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Mirrors the country check, but it only requires PhoneNumber to be non-blank and does not
        /// check its format.
        /// </summary>
        private bool ThePhoneNumberBeValidatedAgainstTenantTwoFactorRequirements(ActivateAccount activateAccount, string phoneNumber)
        {
            var serilizedUser = keyStore.GetValue(activateAccount.AccountActivationCode);
            if (!string.IsNullOrEmpty(serilizedUser))
            {
                var user = JsonConvert.DeserializeObject<User>(serilizedUser);
                user = securityCommandRepository.GetUserById(user.ItemId);

                var selfUserSignUpTwoFactorEnabled = tenant != null && tenant.TwoFactorEnabled && user.TwoFactorEnabled;
                if (!selfUserSignUpTwoFactorEnabled)
                {
                    return true;
                }

                if (string.IsNullOrWhiteSpace(activateAccount.PhoneNumber))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only the key's presence is tested here. A missing key reports "Request expired".
        /// </summary>
        private bool BeARegisteredRecoverAccountCode(string accountActivationCode)
        {
            return keyStore.KeyExists(accountActivationCode);
        }

        private bool BeAStrongPassword(string password)
        {
            // The pattern comes from tenant settings. Regex.IsMatch succeeds on a match anywhere
            // in the password unless the pattern itself is anchored.
            var matches = Regex.IsMatch(password, tenant.PasswordStrengthCheckerRegex);
            return matches;
        }

        public ValidationResult IsSatisfiedBy(ActivateAccount entity)
        {
            return Validate(entity);
        }
    }
}
