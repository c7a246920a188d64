/*
 * Asks for the current user's profile while echoing a next URL, and shapes a reply whose success
 * depends only on LogInError.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetLoggedInUserQuery : IQuery<GetLoggedInUserQueryResponse>
    {
        public string NextUrl { get; set; }
    }

    public class GetLoggedInUserQueryResponse
    {
        public bool IsSuccess
        {
            get
            {
                // Any non-null LogInError makes this false, such as the code 420 set when no user
                // is authenticated.
                return LogInError == null;
            }
        }
        public LogInError LogInError { get; set; }
        public string NextUrl { get; set; }
        public string[] Roles { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string UserId { get; set; }
        public bool FirstTimeLogIn { get; set; }
        public int StatusCode { get; set; }
        public string PhoneNumber { get; set; }
    }
}
