/*
 * Validates access-check queries with FluentValidation. Three rules require the service,
 * controller and action names. Three more check the caller's security context: authenticated,
 * carrying a user name, and mapping to an active user. Both validators read the security context
 * once, in the constructor, so an instance judges every query it validates against that one
 * captured context, not the query's contents. Each failed rule reports one of the string codes
 * below as its message.
 */
using FluentValidation;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    /// <summary>
    /// The string values match the constant names, so callers can compare the validation message
    /// against these constants.
    /// </summary>
    public class HasAccessErrorCodes
    {
        public const string ACCESS_DENIED = "ACCESS_DENIED";
        public const string ACCESS_GRANTED = "ACCESS_GRANTED";
        public const string USER_NOT_FOUND = "USER_NOT_FOUND";
        public const string NOT_AUTHENTICATED = "NOT_AUTHENTICATED";
        public const string ACTION_NAME_REQUIRE = "ACTION_NAME_REQUIRE";
        public const string SERVICE_NAME_REQUIRE = "SERVICE_NAME_REQUIRE";
        public const string USER_ACCOUNT_DISABLED = "USER_ACCOUNT_DISABLED";
        public const string CONTROLLER_NAME_REQUIRE = "CONTROLLER_NAME_REQUIRE";
        public const string USER_CLAIM_NOT_AVAILABLE = "USER_CLAIM_NOT_AVAILABLE";
    }


    public class HasAccessSpecification : AbstractValidator<HasAccessQuery>
    {
        private readonly SecurityContext securityContext;
        private readonly ISecurityQueryRepository securityQueryRepository;

        public HasAccessSpecification(ISecurityQueryRepository securityQueryRepository, ISecurityContextProvider securityContextProvider)
        {
            this.securityQueryRepository = securityQueryRepository;
            // This is captured once per validator instance, so later changes to the current
            // context are not seen by this instance.
            this.securityContext = securityContextProvider.GetSecurityContext();
            // NotNull accepts an empty or whitespace string, so only a missing name fails here.
            RuleFor(q => q.ServiceName).NotNull().WithMessage(HasAccessErrorCodes.SERVICE_NAME_REQUIRE);
            RuleFor(q => q.ControllerName).NotNull().WithMessage(HasAccessErrorCodes.CONTROLLER_NAME_REQUIRE);
            RuleFor(q => q.ActionName).NotNull().WithMessage(HasAccessErrorCodes.ACTION_NAME_REQUIRE);
            // The last three rules pass the whole query but ignore it, judging only the captured
            // context.
            RuleFor(q => q).Must(BeAuthenticated).WithMessage(HasAccessErrorCodes.NOT_AUTHENTICATED);
            RuleFor(q => q).Must(HaveUserClaim).WithMessage(HasAccessErrorCodes.USER_CLAIM_NOT_AVAILABLE);
            RuleFor(q => q).Must(BeAnExistingActiveTenantUser).WithMessage(HasAccessErrorCodes.USER_ACCOUNT_DISABLED);
        }

        private bool BeAnExistingActiveTenantUser(HasAccessQuery query)
        {
            // A blank user name still reaches the repository here, because this rule runs even
            // when HaveUserClaim has already failed.
            User user = this.securityQueryRepository.GetUserByUserName(securityContext.UserName);


            // The inner if binds to the outer one, so this fails only when the user is missing or
            // inactive and the context reports IsUserAuthenticated. For example, a null user with
            // IsUserAuthenticated false returns true.
            if (user == null || !user.Active)
                if (securityContext.IsUserAuthenticated)
                    return false;

            return true;
        }

        private bool HaveUserClaim(HasAccessQuery query)
        {
            // Null, empty or whitespace-only user names all fail this rule.
            return !string.IsNullOrWhiteSpace(securityContext.UserName);
        }

        private bool BeAuthenticated(HasAccessQuery query)
        {
            // This checks IsAuthenticated, a different flag from IsUserAuthenticated used in the
            // active-user rule.
            return securityContext.IsAuthenticated;
        }
    }

    /// <summary>
    /// Applies the same six rules and codes to HasAccessQueryEx, with the same context captured at
    /// construction.
    /// </summary>
    public class HasAccessSpecificationEx : AbstractValidator<HasAccessQueryEx>
    {
        private readonly SecurityContext securityContext;
        private readonly ISecurityQueryRepository securityQueryRepository;

        public HasAccessSpecificationEx(ISecurityQueryRepository securityQueryRepository, ISecurityContextProvider securityContextProvider)
        {
            this.securityQueryRepository = securityQueryRepository;
            this.securityContext = securityContextProvider.GetSecurityContext();
            RuleFor(q => q.ServiceName).NotNull().WithMessage(HasAccessErrorCodes.SERVICE_NAME_REQUIRE);
            RuleFor(q => q.ControllerName).NotNull().WithMessage(HasAccessErrorCodes.CONTROLLER_NAME_REQUIRE);
            RuleFor(q => q.ActionName).NotNull().WithMessage(HasAccessErrorCodes.ACTION_NAME_REQUIRE);
            RuleFor(q => q).Must(BeAuthenticated).WithMessage(HasAccessErrorCodes.NOT_AUTHENTICATED);
            RuleFor(q => q).Must(HaveUserClaim).WithMessage(HasAccessErrorCodes.USER_CLAIM_NOT_AVAILABLE);
            RuleFor(q => q).Must(BeAnExistingActiveTenantUser).WithMessage(HasAccessErrorCodes.USER_ACCOUNT_DISABLED);
        }

        private bool BeAnExistingActiveTenantUser(HasAccessQueryEx query)
        {
            User user = this.securityQueryRepository.GetUserByUserName(securityContext.UserName);


            if (user == null || !user.Active)
                if (securityContext.IsUserAuthenticated)
                    return false;

            return true;
        }

        private bool HaveUserClaim(HasAccessQueryEx query)
        {
            return !string.IsNullOrWhiteSpace(securityContext.UserName);
        }

        private bool BeAuthenticated(HasAccessQueryEx query)
        {
            return securityContext.IsAuthenticated;
        }
    }
}
