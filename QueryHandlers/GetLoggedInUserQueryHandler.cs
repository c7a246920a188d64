/*
 * Builds the logged-in-user reply from the current security context. Authenticated users get their
 * profile from the security query repository; anyone else gets an error reply that still carries
 * the context's roles and the requested next URL.
 */
using System.Threading.Tasks;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetLoggedInUserQueryHandler : IAsyncQueryHandler<GetLoggedInUserQuery, GetLoggedInUserQueryResponse>
    {
        private readonly ISecurityQueryRepository securityQueryRepository;
        private readonly ISecurityContextProvider securityContextProvider;

        public GetLoggedInUserQueryHandler(ISecurityContextProvider securityContextProvider,
            ISecurityQueryRepository securityQueryRepository)
        {
            this.securityContextProvider = securityContextProvider;
            this.securityQueryRepository = securityQueryRepository;
        }

        public async Task<GetLoggedInUserQueryResponse> HandleAsync(GetLoggedInUserQuery query)
        {
            var securityContext = securityContextProvider.GetSecurityContext();

            if (securityContext.IsUserAuthenticated)
            {
                // The user is loaded by the context's user id, and that same id, not one from the
                // loaded user, fills the reply's UserId.
                var loggedInUser = await securityQueryRepository.GetLoggedInUserAsync(securityContext.UserId);

                // Roles, user name, display name, phone number and FirstTimeLogIn all come from
                // the loaded user record.
                return new GetLoggedInUserQueryResponse
                {
                    NextUrl = query.NextUrl,
                    LogInError = null,
                    Roles = loggedInUser.Roles,
                    UserName = loggedInUser.UserName,
                    UserId = securityContext.UserId,
                    DisplayName = loggedInUser.DisplayName,
                    PhoneNumber = loggedInUser.PhoneNumber,
                    FirstTimeLogIn = loggedInUser.LogInCount.Equals(0)
                };
            }


            // On this path UserId, DisplayName and PhoneNumber stay null and StatusCode stays 0,
            // so callers must check IsSuccess.
            return new GetLoggedInUserQueryResponse
            {
                LogInError = new LogInError
                {
                    Code = 420,
                    Message = "No user is logged in"
                },
                NextUrl = query.NextUrl,
                Roles = securityContext.Roles,
                UserName = string.Empty
            };
        }
    }
}
