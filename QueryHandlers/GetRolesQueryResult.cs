/*
 * Holds the role sequence returned for a GetRolesQuery, possibly filtered by tags.
 */
using System.Collections.Generic;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetRolesQueryResult
    {
        public IEnumerable<Role> Roles { get; set; }
    }
}
