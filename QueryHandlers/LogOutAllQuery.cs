/*
 * A parameterless request to log the current user out everywhere, answered with a status flag.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class LogOutAllQuery : IQuery<LogOutAllQueryResponse>
    {
    }

    public class LogOutAllQueryResponse
    {
        public bool Status { get; set; }
    }
}
