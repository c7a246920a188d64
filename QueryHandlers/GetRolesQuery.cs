/*
 * Requests roles, optionally narrowed by tag filters. The constructor starts Filters empty, which
 * means no filtering.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetRolesQuery : IQuery<GetRolesQueryResult>
    {
        public GetRolesQuery()
        {
            Filters = new List<string>();
        }

        public List<string> Filters { get; set; }
    }
}
