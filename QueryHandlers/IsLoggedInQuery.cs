/*
 * Defines a login-status query carrying a next URL and its reply, which has the same shape as
 * GetLoggedInUserQueryResponse. Also defines LogInError, the code and message used by both
 * replies.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class IsLoggedInQuery : IQuery<IsLoggedInQueryResponse>
    {
        public string NextUrl { get; set; }
    }

    public class IsLoggedInQueryResponse
    {
        public bool IsSuccess
        {
            get
            {
                // Success means no LogInError was set; no other field is consulted.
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

    /// <summary>
    /// A non-null instance on a reply marks failure. GetLoggedInUserQueryHandler sets Code 420 when
    /// nobody is authenticated.
    /// </summary>
    public class LogInError
    {
        public int Code { get; set; }
        public string Message { get; set; }
    }
}
