/*
 * Builds a per-request SecurityContext from the claims on the OWIN request's user, and exposes the
 * raw token from the Authorization header. Each claim type fills one string property, and roles
 * come from all role claims. A request without a claims identity yields an empty, unauthenticated
 * context.
 */
using System.Linq;
using System.Security.Claims;
using Microsoft.Owin;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public class SecurityContext
    {
        public string TenantId { get; set; }
        public string SiteId { get; set; }
        public string SiteName { get; set; }
        public string RequestOrigin { get; set; }
        public string SessionId { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string Language { get; set; }
        public string[] Roles { get; set; }
        public bool IsAuthenticated { get; set; }
        public bool IsUserAuthenticated { get; set; }
    }

    public interface ISecurityContextProvider
    {
        SecurityContext GetSecurityContext();
        string CurrentSiteToken { get; }
    }

    /// <summary>Reads the security context from the claims of the request's bearer ticket.</summary>
    public class SecurityContextProvider : ISecurityContextProvider
    {
        private readonly IOwinContext owinContext;

        public SecurityContextProvider(IOwinContext owinContext)
        {
            this.owinContext = owinContext;
        }

        public string CurrentSiteToken
        {
            get
            {
                var authorization = owinContext.Request.Headers.Get("Authorization");
                // Returns the text after the first space, so "Bearer abc" gives "abc". A header
                // with no space has IndexOf -1, so the whole value comes back trimmed. No header
                // gives null.
                return authorization == null ? null : authorization.Substring(authorization.IndexOf(' ') + 1).Trim();
            }
        }

        public SecurityContext GetSecurityContext()
        {
            var user = owinContext.Request.User;
            var identity = user == null ? null : user.Identity as ClaimsIdentity;
            if (identity == null)
            {
                // Roles is an empty array so callers can enumerate it without a null check; both
                // authentication flags stay false.
                return new SecurityContext { Roles = new string[0] };
            }
            // Any claims identity counts as authenticated, even one with no claims.
            // IsUserAuthenticated needs a user_loggedin claim whose value is exactly True, so
            // "true" or a missing claim gives false.
            return new SecurityContext
            {
                TenantId = Claim(identity, "tenant_id"),
                SiteId = Claim(identity, "site_id"),
                SiteName = Claim(identity, "site_name"),
                RequestOrigin = Claim(identity, "origin"),
                SessionId = Claim(identity, "session_id"),
                UserId = Claim(identity, "user_id"),
                UserName = Claim(identity, "user_name"),
                DisplayName = Claim(identity, "display_name"),
                Email = Claim(identity, "email"),
                PhoneNumber = Claim(identity, "phone_number"),
                Language = Claim(identity, "language"),
                Roles = identity.FindAll(ClaimTypes.Role).Select(c => c.Value).ToArray(),
                IsAuthenticated = true,
                IsUserAuthenticated = Claim(identity, "user_loggedin") == "True"
            };
        }

        private static string Claim(ClaimsIdentity identity, string type)
        {
            // Takes the first claim of that type and returns null when there is none, so a missing
            // claim leaves its property null instead of failing.
            var claim = identity.FindFirst(type);
            return claim == null ? null : claim.Value;
        }
    }
}
