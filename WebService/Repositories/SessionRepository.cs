/*
 * Records refresh tokens per user and session in the Sessions collection, and lists them back by
 * user, optionally leaving out one session.
 */
using System;
using System.Linq;
using Dalsalix.Zalvalor.Infrastructure;
using Dalsalix.Zalvalor.Security.Oauth2.Entities;

namespace Dalsalix.Zalvalor.Security.WebService
{
    public class SessionRepository : Repository, ISessionRepository
    {
        private const string Sessions = "Sessions";

        public SessionRepository(DocumentStore store)
            : base(store)
        {
        }

        public void AddRefreshToken(string userId, string sessionId, string refreshToken)
        {
            // Each call adds a new record stamped with the current UTC time; nothing here replaces
            // an earlier token for the same session.
            Insert(Sessions, new RefreshTokenSession { UserId = userId, SessionId = sessionId, RefreshToken = refreshToken, CreateDate = DateTime.UtcNow });
        }

        public string[] GetAllRefreshTokens(string userId)
        {
            return FindAll<RefreshTokenSession>(Sessions, s => s.UserId == userId).Select(s => s.RefreshToken).ToArray();
        }

        public string[] GetAllRefreshTokensForTheUserExcept(string userId, string sessionId)
        {
            // Gives an empty array when the user has no other sessions.
            return FindAll<RefreshTokenSession>(Sessions, s => s.UserId == userId && s.SessionId != sessionId).Select(s => s.RefreshToken).ToArray();
        }
    }
}
