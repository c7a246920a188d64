/*
 * Returns roles from the security query repository. When any filter is given, it keeps only roles
 * tagged with at least one of the filters. It also has a private builder for four fixed roles
 * tagged built-in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalsalix.AppSuite.DataDefination.Core.PrimaryEntities;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetRolesQueryHandler : IQueryHandler<GetRolesQuery, GetRolesQueryResult>
    {
        private readonly ISecurityQueryRepository _queryRepository;
        public GetRolesQueryHandler(ISecurityQueryRepository queryRepository)
        {
            _queryRepository = queryRepository;
        }
        public GetRolesQueryResult Handle(GetRolesQuery query)
        {
            var roles = _queryRepository.GetRoles();

            // With filters, a role is kept if its Tags contain any filter by exact string match.
            // Filters ["built-in"] keeps a role tagged ["built-in","x"] and drops one tagged
            // ["custom"].
            if (query.Filters.Any())
            {
                // Where is deferred, so the filter runs only when Roles is enumerated, and it sees
                // the Filters list as it is at that moment.
                return new GetRolesQueryResult
                {
                    Roles = roles.Where(brl => query.Filters.Any(s => brl.Tags.Contains(s)))
                };
            }
            return new GetRolesQueryResult
            {
                Roles = roles
            };
        }

        /// <summary>
        /// Each role gets its own item id, the en-US language, a role name and the single tag
        /// built-in, and the roles are added in a fixed order.
        /// </summary>
        private IEnumerable<Role> GetBuiltInRoles()
        {
            List<Role> builtInRoles = new List<Role>();

            var roleAdmin = new Role
            {
                ItemId = "admin-role",
                Language = "en-US",
                RoleName = "admin",
                Tags = new[] { "built-in" }
            };

            var roleAnonymous = new Role
            {
                ItemId = "anonymous-role",
                Language = "en-US",
                RoleName = "anonymous",
                Tags = new[] { "built-in" }
            };

            var roleUser = new Role
            {
                ItemId = "appuser-role",
                Language = "en-US",
                RoleName = "appuser",
                Tags = new[] { "built-in" }
            };

            var roleManager = new Role
            {
                ItemId = "manager-role",
                Language = "en-US",
                RoleName = "manager",
                Tags = new[] { "built-in" }
            };

            builtInRoles.Add(roleAdmin);
            builtInRoles.Add(roleAnonymous);
            builtInRoles.Add(roleUser);
            builtInRoles.Add(roleManager);
            return builtInRoles;
        }
    }
}
