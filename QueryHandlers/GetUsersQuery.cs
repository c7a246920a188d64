/*
 * Describes a paged, sorted and filtered user search.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetUsersQuery : IQuery<GetUsersQueryResponse>
    {
        /// <summary>
        /// The defaults are descending order, 10 per page, page number 0 and no search filters;
        /// OrderBy stays null unless set.
        /// </summary>
        public GetUsersQuery()
        {
            SortOrder = SortOrder.Descending;
            PageLimit = 10;
            PageNumber = 0;
            SearchFilters = new Dictionary<string, string>();
        }
        public SortOrder SortOrder { get; set; }
        public string OrderBy { get; set; }
        public int PageLimit { get; set; }
        public int PageNumber { get; set; }

        public Dictionary<string, string> SearchFilters { get; set; }
    }
}
