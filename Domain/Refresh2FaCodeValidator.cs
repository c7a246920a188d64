/*
 * Validates a request to refresh a two-factor code, using FluentValidation rules that are set up
 * in the constructor. The token must be present, must exist as a key in the key store, and must
 * decode to info whose tenant matches the current security context's tenant. A captcha rule is
 * added only when the tenant looked up at construction has captcha enabled, so that choice is
 * fixed for each validator instance. IsSatisfiedBy runs the same validation through the
 * specification interface.
 */
using System;
using FluentValidation;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class Refresh2FaCodeValidator : AbstractValidator<Refresh2Fa> ,ISpecification<Refresh2Fa>
    {
        private readonly IKeyStore keyStore;
        private readonly ISecurityContextProvider securityContextProvider;
        private readonly IRequestThrottlingHandler requestThrottlingHandler;

        public Refresh2FaCodeValidator(IKeyStore keyStore, ISecurityContextProvider securityContextProvider, ITenantRepository tenantRepository, IRequestThrottlingHandler requestThrottlingHandler)
        {
            this.keyStore = keyStore;
            this.securityContextProvider = securityContextProvider;
            this.requestThrottlingHandler = requestThrottlingHandler;

            // StopOnFirstFailure means the key store is consulted only after the token is
            // non-empty, and BeIssuedForCurrentSite runs only after the key is known to exist.
            RuleFor(tfa => tfa.TwoFactorAuthToken)
                .Cascade(CascadeMode.StopOnFirstFailure)
                .NotNull()
                .NotEmpty()
                .WithMessage("Two factor auth token require")
                .Must(BeAnExistingTwoFactorAuthToken)
                .WithMessage("Invalid two factor auth token")
                .Must(BeIssuedForCurrentSite)
                .WithMessage("Token is not issued for current site");

            // The tenant is read once here, and no captcha rule is added when no tenant is found
            // for the context's tenant id.
            var securityContext = securityContextProvider.GetSecurityContext();
            var tenant = tenantRepository.GetTenantByID(securityContext.TenantId);
            if (tenant != null)
            {
                if (tenant.CaptchaEnabled)
                {
                    RuleFor(u => u.CaptchaString)
                        .Cascade(CascadeMode.StopOnFirstFailure)
                        .NotNull()
                        .NotEmpty()
                        .WithMessage("Captcha string require")
                        .Must(MustMatchCaptcha)
                        .WithMessage("Captcha did not match");
                }
            }
            
        }
        private bool MustMatchCaptcha(string requestCaptchaString)
        {

            // The expected captcha is the value the throttling handler holds for the two-factor
            // purpose, and the comparison ignores case, so "aB3x" matches "AB3X".
            var captchaString = requestThrottlingHandler.GetAdditionalValue(ThrottlingPurposes.TwoFactorAuthentication);
            var isMatched = requestCaptchaString.Equals(captchaString, StringComparison.InvariantCultureIgnoreCase);

            return isMatched;
        }


        private bool BeIssuedForCurrentSite(string twoFactorAuthToken)
        {
            var serializedJson = keyStore.GetValue(twoFactorAuthToken);
            var twoFactorAuthInfo = TwoFactorAuthenticationInfo.GetFromBase64String(serializedJson);

            var securityContext = securityContextProvider.GetSecurityContext();
            // A missing security context makes the token fail instead of matching some tenant.
            if (securityContext == null)
            {
                return false;
            }

            var isTwoFactorTokenValidForCurrentSite = twoFactorAuthInfo.UserInfo.TenantId.Equals(securityContext.TenantId, StringComparison.InvariantCultureIgnoreCase);

            return isTwoFactorTokenValidForCurrentSite;
        }
        private bool BeAnExistingTwoFactorAuthToken(string twoFactorAuthToken)
        {
            var tokenExists = keyStore.KeyExists(twoFactorAuthToken);

            return tokenExists;
        }
        /// <summary>
        /// Returns the full FluentValidation result rather than a bool, so callers get each failure
        /// message.
        /// </summary>
        public FluentValidation.Results.ValidationResult IsSatisfiedBy(Refresh2Fa entity)
        {
            return Validate(entity);
        }
    }
}
