/*
 * Asks for a new login captcha for the lock named by LockId.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RefreshLogInCaptchaQuery : IQuery<RefreshLogInCaptchaResponse>
    {
        public string LockId { get; set; }
    }
}
