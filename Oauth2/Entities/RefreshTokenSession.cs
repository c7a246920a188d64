using System;

namespace Dalsalix.Zalvalor.Security.Oauth2.Entities
{
    /// <summary>A refresh token issued to a user in one log-in session.</summary>
    public class RefreshTokenSession
    {
        public string UserId { get; set; }
        public string SessionId { get; set; }
        public string RefreshToken { get; set; }
        public DateTime CreateDate { get; set; }
    }
}
