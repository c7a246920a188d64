/*
 * The result of an access check: whether the user may reach the resource, together with the user,
 * roles and any messages.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class HasAccessQueryResponse
    {
        public bool HasAccess { get; set; }
        public string Resource { get; set; }
        public string UserName { get; set; }
        public string[] Roles { get; set; }
        public string[] Messages { get; set; }

        /// <summary>
        /// Messages are copied into an array, so a null sequence throws ArgumentNullException.
        /// Roles keep the same array reference.
        /// </summary>
        public static HasAccessQueryResponse Create(string[] roles, string userName, bool hasAccess, IEnumerable<string> messages, string resource)
        {
            return new HasAccessQueryResponse
            {
                Roles = roles,
                UserName = userName,
                HasAccess = hasAccess,
                Messages = messages.ToArray(),
                Resource = resource
            };
        }
    }
}
