/*
 * Defines the user-list reply, which is a sequence of UserResult plus the total count and error
 * messages given to the QueryResponse base. Also defines UserResult, a per-user record of audit
 * fields, profile, contact, role, tag and login data.
 */
using System.Collections.Generic;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetUsersQueryResponse : QueryResponse
    {
        /// <summary>
        /// totalCount is passed to the base separately from users, so it can differ from the number
        /// of items in Users.
        /// </summary>
        public GetUsersQueryResponse(IEnumerable<UserResult> users, long totalCount, string[] errorMessages)
            : base(totalCount, errorMessages)
        {
            Users = users;
        }
        public IEnumerable<UserResult> Users { get; set; }
    }
    public class UserResult
    {
        public System.DateTime CreateDate { get; set; }

        public string CreatedBy { get; set; }

        public string ItemId { get; set; }

        public string Language { get; set; }

        public System.DateTime LastUpdateDate { get; set; }

        public string LastUpdatedBy { get; set; }

        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string PhoneNumber { get; set; }
        public string Email { get; set; }
        public bool Active { get; set; }
        public bool EmailVarified { get; set; }
        public string Platform { get; set; }
        public string ProfileImageUrl { get; set; }
        public string[] Roles { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public string CountryCode { get; set; }
        public int LogInCount { get; set; }
        public System.DateTime LastLogInTime { get; set; }

        public string[] Tags { get; set; }
    }
}
