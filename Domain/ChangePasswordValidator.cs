/*
 * Checks a password change request before it is applied, using FluentValidation rules built once
 * in the constructor. The rules require an authenticated caller, a non-empty old password that
 * hashes to the stored one, and a non-empty new password that matches the tenant's strength
 * pattern. The caller, the stored user and the tenant all come from the security context captured
 * at construction, so an instance serves one request's context. IsSatisfiedBy runs every rule and
 * returns the combined result.
 */
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.AppSuite.Common;
using Dalsalix.Zalvalor.Infrastructure;
using System;
using System.Text.RegularExpressions;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class ChangePasswordValidator : AbstractValidator<PasswordChange>, ISpecification<PasswordChange>
    {
        /// <summary>
        /// Middle segment of every error code this validator emits.
        /// </summary>
        public const string ValidatorId = "101";
        private readonly IPasswordUtility passwordUtility;
        private readonly IUserRepository userRepository;
        private readonly SecurityContext securityContext;
        private readonly ITenantRepository tenantRepository;
        private readonly IAppSettings appSettings;

        /// <summary>
        /// Numeric suffixes for GetErrorCode, padded to three digits, so 1 becomes "001".
        /// </summary>
        public const int Old_Pasword_Require = 01;
        public const int Old_Password_Not_Matched = 02;
        public const int User_Not_Logged_In = 03;

        /// <summary>
        /// Builds "ServiceName.101.NNN"; for a service name S and code 2 the result is "S.101.002".
        /// </summary>
        private string GetErrorCode(int errorCode)
        {
            return string.Format("{0}.{1}.{2}", appSettings.ServiceName, ValidatorId,
                errorCode.ToString("D3"));
        }

        public ChangePasswordValidator(ISecurityContextProvider securityContextProvider,
            ITenantRepository tenantRepository,
            IUserRepository userRepository, IPasswordUtility passwordUtility,IAppSettings appSettings)
        {
            this.passwordUtility = passwordUtility;
            this.userRepository = userRepository;
            this.tenantRepository = tenantRepository;
            // Captured once here, so every later rule check reads this same context.
            this.securityContext = securityContextProvider.GetSecurityContext();
            // Must be assigned before the RuleFor calls below, because they call GetErrorCode,
            // which reads appSettings.
            this.appSettings = appSettings;
            // The outcome comes only from the captured context's authentication flag, not from the
            // old password value.
            RuleFor(u => u.OldPassword).Must(BeALoggedInUser).WithErrorCode(GetErrorCode(User_Not_Logged_In))
                .WithMessage("Please log in to change your password");
            RuleFor(u => u.OldPassword).NotEmpty().NotNull().WithErrorCode(GetErrorCode(Old_Pasword_Require)).WithMessage("Old pasword require")
                .Must(MatchExistingPassword).WithErrorCode(GetErrorCode(Old_Password_Not_Matched)).WithMessage("Old password not matched");

            RuleFor(u => u.NewPassword).NotEmpty().NotNull().WithMessage("Password require").Must(BeAStrongPassword).WithMessage("Password is weak or GetPasswordStrengthCheckerRegex field is empty in your tenant settings,please check TenantRegistrations DataBase");
        }


        /// <summary>
        /// Loads the current user by the context's UserId; an unknown user counts as a mismatch
        /// rather than an error.
        /// </summary>
        private bool MatchExistingPassword(string oldPassword)
        {
            Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.User userByItemId = userRepository.GetUserByItemId(securityContext.UserId);
            if (userByItemId == null)
            {
                return false;
            }
            string salt = passwordUtility.GetSalt("CommonSalt");
            // Per-user salt is the common salt followed by the user's ItemId, the same form
            // SelfSignupUserService.CreateUser uses when it hashes a new password.
            string hashOldPassword = passwordUtility.Hash(oldPassword, salt + userByItemId.ItemId);
            // a password stored before it was salted per user still matches its common-salt hash
            bool matchExistingPassword = userByItemId.Password.Equals(hashOldPassword) || userByItemId.Password.Equals(passwordUtility.Hash(oldPassword, salt));
            return matchExistingPassword;
        }

        private bool BeALoggedInUser(string userName)
        {
            bool isAuthenticated = securityContext.IsUserAuthenticated;
            return isAuthenticated;
        }

        /// <summary>
        /// Loads the tenant from the context's TenantId. A blank pattern throws instead of failing
        /// validation, so the exception escapes from Validate and IsSatisfiedBy.
        /// </summary>
        private bool BeAStrongPassword(string password)
        {
            Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities.Tenant tenant = tenantRepository.GetTenantByID(securityContext.TenantId);
            if (string.IsNullOrWhiteSpace(tenant.PasswordStrengthCheckerRegex))
            {
                throw new Exception("Please set PasswordStrengthCheckerRegex field of your tenant in TenantRegistrations DataBase");
            }
            // Regex.IsMatch succeeds on a match anywhere in the input unless the pattern is
            // anchored. For example, a pattern of \d accepts "abc1".
            return Regex.IsMatch(password, tenant.PasswordStrengthCheckerRegex);
        }

        /// <summary>
        /// Adapts the FluentValidation result to the ISpecification contract.
        /// </summary>
        public ValidationResult IsSatisfiedBy(PasswordChange password)
        {
            return Validate(password);
        }
    }
}
