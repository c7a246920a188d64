/*
 * Asks whether a role with the given name exists; the result is a single flag.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RoleExistsQuery : IQuery<RoleExistsQueryResult>
    {
        public string RoleName { get; set; }
    }

    public class RoleExistsQueryResult
    {
        public bool Exists { get; set; }
    }
}
