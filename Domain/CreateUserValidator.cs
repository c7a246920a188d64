/*
 * Validates a User before creation by combining FluentValidation rules with tenant settings,
 * repository lookups and an SMS number check. The constructor reads the caller's security context
 * once and loads the tenant for its tenant id. It fills in default registration strategies when
 * the tenant has none, then registers every rule. Phone and country-code rules exist only if that
 * tenant had two-factor enabled when the validator was built. IsSatisfiedBy exposes the result
 * through the specification interface by running Validate.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.Common;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.AppSuite.Logger;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.ShortMessageServices;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class CreateUserValidator : AbstractValidator<User>, ISpecification<User>
    {
        /// <summary>
        /// Null when no tenant matches the context's tenant id; the constructor and
        /// BeATenantSupportedStrategy check for that before using it.
        /// </summary>
        private readonly Tenant tenant;
        private readonly IAppSettings appSettings;
        private readonly IUserRepository userRepository;
        private readonly SecurityContext securityContext;
        private readonly ISmsService shortMessageService;

        /// <summary>
        /// Forms the middle segment of every code built by GetErrorCode.
        /// </summary>
        public const string ValidatorId = "102";
        public const int Phone_Number_Invalid = 1;

        private string GetErrorCode(int errorCode)
        {
            // Joins service name, validator id and a zero-padded three-digit number, so for
            // service name S, code 1 gives "S.102.001".
            return string.Format("{0}.{1}.{2}", appSettings.ServiceName, ValidatorId, errorCode.ToString("D3"));
        }

        public CreateUserValidator(IUserRepository userRepository, ISecurityContextProvider securityContextProvider, ITenantRepository tenantRepository, ISmsService shortMessageService, IAppSettings appSettings)
        {
            this.userRepository = userRepository;
            this.appSettings = appSettings;
            // The context and tenant are captured here, so every later validation uses the caller
            // and tenant current at construction.
            securityContext = securityContextProvider.GetSecurityContext();
            tenant = tenantRepository.GetTenantByID(securityContext.TenantId);
            this.shortMessageService = shortMessageService;
            // Writes the defaults onto the tenant object itself; the entries are strings because
            // BeATenantSupportedStrategy compares against registeredBy.ToString().
            if (tenant != null && tenant.SupportedUserRegistrationsStrategies == null)
                tenant.SupportedUserRegistrationsStrategies = new[] { "1", "2" };

            
            // WithMessage overrides only the validator just before it, so an empty value reports
            // FluentValidation's default NotEmpty message rather than this one.
            RuleFor(u => u.ItemId)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotEmpty()
                .NotNull()
                .WithMessage("Item Id require")
                .Must(NotBeAnExistingUserId).WithMessage("Item id already exists");

            // StopOnFirstFailure keeps the repository lookup in NotAnExistingUser from running on
            // empty or out-of-range names.
            RuleFor(u => u.UserName)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotEmpty()
                .NotNull()
                .WithMessage("User name require")
                .Length(4, 100)
                .WithMessage("User name must be within 4 to 40 characters in length")
                .Must(NotAnExistingUser)
                .WithMessage("User name already exists");

            // The When clause covers the whole chain, so passwords are checked only for self
            // sign-up and the strength pattern comes from the tenant.
            RuleFor(u => u.Password)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotEmpty()
                .NotNull()
                .WithMessage("Password require")
                .Must(BeAStrongPassword)
                .When(u => u.RegisteredBy == (int)RegisteredBy.SelfSignUp)
                .WithMessage("Password weak. Ensure at least one lower and upper case letter, one special character, one digit and minimum 8 characters length");

            // Format is checked before uniqueness, so malformed addresses never reach the
            // repository.
            RuleFor(u => u.Email)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotEmpty()
                .NotNull()
                .WithMessage("Email require")
                .Must(BeAValidEmail)
                .WithMessage("Email invalid")
                .Must(BeAnUniqueEmail)
                .WithMessage("Email already in use");

            RuleFor(u => u.DisplayName)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotEmpty()
                .NotNull()
                .WithMessage("Display name require")
                .Length(1, 100)
                .WithMessage("Display name must be within 1 to 100 characters in length");

            // With the default strategies "1" and "2", a RegisteredBy of 2 passes, 3 fails the
            // tenant check, and 0 already fails the positivity check.
            RuleFor(u => u.RegisteredBy)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .Must(BeAValidRegisteredBy).WithMessage("RegisteredBy value is require")
                .Must(BeATenantSupportedStrategy).WithMessage("The user creation is not supported by the tenant");

            // HaveSomeRoles runs first so a null or empty array stops the chain before the
            // ToLower-based role checks enumerate it; the whole chain applies only to
            // admin-command registrations.
            RuleFor(u => u.Roles)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .Must(HaveSomeRoles).WithMessage("User should have at least one or more roles")
                .Must(NotContainAnonymousRole).WithMessage("User should not have anonymous role")
                .Must(NotContainSuperAdminRole).WithMessage("User should not have superadmin role")
                .When(u => u.RegisteredBy.Equals((int)RegisteredBy.AdminCommand));

            // Evaluated once here, not per user validated.
            if (tenant != null && tenant.TwoFactorEnabled)
            {
                // Only applies when a phone number is present on an admin-command registration.
                RuleFor(u => u.CountryCode)
                    .Cascade(CascadeMode.StopOnFirstFailure)
                    .NotNull()
                    .NotEmpty()
                    .WithMessage("Country code require")
                    .Must(BeAValidCountryCode)
                    .WithMessage("Country code is not valid")
                    .When(u => !string.IsNullOrWhiteSpace(u.PhoneNumber) && u.RegisteredBy.Equals((int)RegisteredBy.AdminCommand));

                RuleFor(u => u.PhoneNumber)
                    .MustAsync(async (phoneNumber, cancelT) => 
                    {
                        // Numbers without a leading "+" are rejected without calling the SMS
                        // service.
                        if (!phoneNumber.StartsWith("+"))
                        {
                            return false;
                        }

                        var response = await shortMessageService.Validate(phoneNumber).ConfigureAwait(false);
                        return response.NumberValid;
                    })
                    .WithMessage("Phone number is invalid")
                    .WithErrorCode(GetErrorCode(Phone_Number_Invalid))
                    .When(u => !string.IsNullOrWhiteSpace(u.PhoneNumber) && u.RegisteredBy.Equals((int)RegisteredBy.AdminCommand));
            }
            

            // Applies to every user and uses the static TenantRepository.Current, not the injected
            // tenant repository.
            RuleFor(u => u.HostDomain)
                .Must(BeAnExistingHostName).WithMessage("The host domain site is not registered");
        }

        private bool BeAnExistingHostName(string hostDomain)
        {
            var site = TenantRepository.Current.GetSiteByHostName(hostDomain);
            return site != null;
        }

        private bool BeAValidCountryCode(string countryCode)
        {
            var country = userRepository.GetCountryByCode(countryCode);
            return country != null;
        }

        private bool NotBeAnExistingUserId(string itemId)
        {
            // Passes when no user with this item id exists.
            var user = userRepository.GetUserByItemId(itemId);
            return user == null;
        }

        private bool BeAValidRegisteredBy(int registeredBy)
        {
            // Any value of 0 or less fails.
            var validRegisteredByValue = registeredBy > 0;
            return validRegisteredByValue;
        }

        private bool BeCreatedByAnAdminOrSuperAdminWhenContainsAdminRole(string[] roles)
        {
            // Role names are compared lowercased, so "Admin" and "ADMIN" both count.
            var hasAdminRoleBewteen = roles.Select(r => r.ToLower()).Contains("admin");

            if (!hasAdminRoleBewteen)
            {
                return true;
            }

            // Returns true only when the caller holds admin or superadmin in any letter case.
            var securityContextHasRequiredPermission = securityContext.Roles.Select(r => r.ToLower()).Contains("admin") ||
                                                         securityContext.Roles.Select(r => r.ToLower()).Contains("superadmin");

            var canBeCreated = hasAdminRoleBewteen && securityContextHasRequiredPermission;
            return canBeCreated;
        }

        private bool NotContainSuperAdminRole(string[] roles)
        {
            var hasSuperAdminRole = roles.Select(r => r.ToLower()).Contains("superadmin");
            return !hasSuperAdminRole;
        }

        private bool NotContainAnonymousRole(string[] roles)
        {
            var hasAnonymousRole = roles.Select(r => r.ToLower()).Contains("anonymous");
            return !hasAnonymousRole;
        }

        private bool HaveSomeRoles(string[] roles)
        {
            // Null and empty arrays both fail.
            var hasRoleBetween = roles != null && roles.Any();
            return hasRoleBetween;
        }

        private bool CreatorNeedsToBeAnAdministrator(int arg)
        {
            // The argument is ignored; the outcome depends only on the caller's roles.
            var isRequesterAnAdminOrSuperAdmin = securityContext.Roles.Select(r => r.ToLower()).Contains("admin") ||
                                                 securityContext.Roles.Select(r => r.ToLower()).Contains("superadmin");

            return isRequesterAnAdminOrSuperAdmin;
        }

        private bool BeATenantSupportedStrategy(int registeredBy)
        {
            // No tenant, or a null or empty strategy list, rejects every registration type.
            var hasSupportedUserRegistrationStrategySpecified = tenant != null && tenant.SupportedUserRegistrationsStrategies != null && tenant.SupportedUserRegistrationsStrategies.Any();

            if (!hasSupportedUserRegistrationStrategySpecified)
            {
                return false;
            }

            // Compares the number's string form, so 1 matches the entry "1".
            var isSupportedUserRegistrationStrategy = tenant.SupportedUserRegistrationsStrategies.Contains(registeredBy.ToString());
            return isSupportedUserRegistrationStrategy;
        }

        private bool NotBeASuperAdmin(string[] userRoles)
        {
            // Case-insensitive match on "superadmin".
            var hasSuperAdmin = userRoles.Select(r => r.ToLower()).Contains("superadmin");
            return !hasSuperAdmin;
        }

        private bool BeAStrongPassword(string password)
        {
            // The pattern is whatever the tenant supplies.
            var isStrongPassword = Regex.IsMatch(password, tenant.PasswordStrengthCheckerRegex);
            return isStrongPassword;
        }

        private bool BeAValidEmail(string email)
        {
            string emailPattern =
              @"\A(?:[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?)\Z";
            var isValidEmail = Regex.IsMatch(email, emailPattern, RegexOptions.IgnoreCase);
            return isValidEmail;
        }

        private bool BeAnUniqueEmail(string email)
        {
            // Lowercased before the lookup.
            var isEmailExist = userRepository.EmailExist(email.ToLower());
            return !isEmailExist;
        }

        private bool NotAnExistingUser(string userName)
        {
            // Uniqueness of user names is enforced only under the "ByUserName" login strategy;
            // other strategies accept duplicates here.
            if (tenant.LogInStrategy != "ByUserName")
                return true;
            var isExistingUser = userRepository.GetUserByUserName(userName);
            return isExistingUser == null;
        }

        public ValidationResult IsSatisfiedBy(User user)
        {
            // Runs every rule registered in the constructor and returns FluentValidation's result
            // directly.
            return Validate(user);
        }
    }
}
