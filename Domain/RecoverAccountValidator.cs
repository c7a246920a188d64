/*
 * Validates an account recovery request. The email must belong to a registered user. When the
 * caller's tenant has captcha enabled, the submitted captcha must also match the one the
 * throttling handler holds for password resets. The constructor reads the security context and
 * tenant once, so whether the captcha rule exists is fixed for the life of each instance. Each
 * failure carries an error code built from the service name, this validator's id and a three-digit
 * number.
 */
using System;
using FluentValidation;
using FluentValidation.Results;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Oauth2.Entities;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class RecoverAccountValidator : AbstractValidator<RecoverAccount>, ISpecification<RecoverAccount>
    {
        private readonly IAppSettings appSettings;
        private readonly ITenantRepository tenantRepository;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRequestThrottlingHandler requestThrottlingHandler;
        private readonly ISecurityCommandRepository securityCommandRepository;
        public const string ValidatorId = "103";
        public const int Email_Require = 1;
        public const int Email_Not_Found = 2;
        public const int Captcha_Require = 3;
        public const int Captcha_Not_Matched = 4;

        /// <summary>
        /// Builds codes as ServiceName.103.NNN. For example, Email_Not_Found (2) is formatted with
        /// "D3" to "002", giving "&lt;service name&gt;.103.002".
        /// </summary>
        private string GetErrorCode(int errorCode)
        {
            return $"{this.appSettings.ServiceName}.{ValidatorId}.{errorCode.ToString("D3")}";
        }



        public RecoverAccountValidator(
            ISecurityCommandRepository securityCommandRepository,
            IRequestThrottlingHandler requestThrottlingHandler,
            ITenantRepository tenantRepository,
            ISecurityContextProvider securityContextProvider,
            IAppSettings appSettings)
        {
            this.appSettings = appSettings;
            this.tenantRepository = tenantRepository;
            this.securityContextProvider = securityContextProvider;
            this.requestThrottlingHandler = requestThrottlingHandler;
            this.securityCommandRepository = securityCommandRepository;

            var request = securityContextProvider.GetSecurityContext();
            var tenantObj = tenantRepository.GetTenantByID(request.TenantId);

            // StopOnFirstFailure halts the chain at the first failing check, so the repository
            // lookup only runs for a non-empty email.
            RuleFor(u => u.Email)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty()
                .WithMessage("Email_Require")
                .WithErrorCode(GetErrorCode(Email_Require))
                .Must(BeAnExistingEmail)
                .WithMessage("Email_Not_Found")
                .WithErrorCode(GetErrorCode(Email_Not_Found));

            // A missing tenant is treated like captcha disabled: no captcha rule is added and any
            // submitted captcha is ignored.
            if (tenantObj != null && tenantObj.CaptchaEnabled)
            {
                RuleFor(u => u.CaptchaString)
                    .Cascade(CascadeMode.StopOnFirstFailure)
                    .NotNull()
                    .NotEmpty()
                    .WithMessage("Captcha_Require")
                    .WithErrorCode(GetErrorCode(Captcha_Require))
                    .Must(MustMatchCaptcha)
                    .WithMessage("Captcha_Not_Matched")
                    .WithErrorCode(GetErrorCode(Captcha_Not_Matched));
            }
            
        }

        
        private bool MustMatchCaptcha(string requestCaptchaString)
        {
            // The expected value is whatever the throttling handler stores under the ResetPassword
            // purpose. If it is null, Equals returns false and the captcha fails. Matching ignores
            // case, so "aB3x" equals "AB3X".
            var captchaString = requestThrottlingHandler.GetAdditionalValue(ThrottlingPurposes.ResetPassword);
            var result = requestCaptchaString.Equals(captchaString, StringComparison.InvariantCultureIgnoreCase);

            return result;
        }

        private bool BeAnExistingEmail(string emailAddress)
        {
            var user = securityCommandRepository.GetUserByEmail(emailAddress);

            return user != null;
        }

        public ValidationResult IsSatisfiedBy(RecoverAccount entity)
        {
            return Validate(entity);
        }
    }
}
