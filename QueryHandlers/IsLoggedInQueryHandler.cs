/*
 * Reports whether the current security context holds an authenticated user, building the response
 * from that context. The query's NextUrl is echoed back either way, so the caller can continue to
 * the requested page.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class IsLoggedInQueryHandler : IQueryHandler<IsLoggedInQuery, IsLoggedInQueryResponse>
    {
        private readonly ISecurityContextProvider securityContextProvider;

        public IsLoggedInQueryHandler(ISecurityContextProvider securityContextProvider)
        {
            this.securityContextProvider = securityContextProvider;
        }

        public IsLoggedInQueryResponse Handle(IsLoggedInQuery query)
        {
            var securityContext = securityContextProvider.GetSecurityContext();
            // The context is fetched per call, so each request reflects the current login state.
            if (securityContext.IsUserAuthenticated)
            {

                // For an authenticated user, the identity fields are copied from the context with
                // no error attached.
                return new IsLoggedInQueryResponse
                                {
                                    NextUrl = query.NextUrl,
                                    LogInError = null,
                                    Roles = securityContext.Roles,
                                    UserName = securityContext.UserName,
                                    UserId = securityContext.UserId,
                                    DisplayName = securityContext.DisplayName,
                                    PhoneNumber = securityContext.PhoneNumber
                };
            }
            // When not logged in, the response carries error code 420 and an empty user name.
            // Roles are still copied from the context, while UserId, DisplayName and PhoneNumber
            // keep their defaults.
            return new IsLoggedInQueryResponse
                {
                    LogInError = new LogInError { Code = 420, Message = "No user is logged in" },
                    NextUrl = query.NextUrl,
                    Roles = securityContext.Roles,
                    UserName = string.Empty
                };

        }
    }
}
