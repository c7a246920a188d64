/*
 * Asks to log out the session identified by a single refresh token; the reply is a status flag.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class LogOutQuery : IQuery<LogOutQueryResponse>
    {
        public string RefreshToken { get; set; }
    }

    public class LogOutQueryResponse
    {
        public bool Status { get; set; }
    }
}
