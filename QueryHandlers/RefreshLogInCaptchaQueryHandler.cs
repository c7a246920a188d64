/*
 * Replaces the captcha on an existing login lock. It checks the lock id, fetches a PrimaryLogin
 * captcha and updates the lock with the new captcha string. It answers Locked true with the URI
 * only when every step succeeds.
 */
using System;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RefreshLogInCaptchaQueryHandler : IAsyncQueryHandler<RefreshLogInCaptchaQuery, RefreshLogInCaptchaResponse>
    {
        private readonly ICaptchaService captchaService;
        private readonly IRequestThrottlingHandler requestThrottlingHandler;

        public RefreshLogInCaptchaQueryHandler(IRequestThrottlingHandler requestThrottlingHandler, ICaptchaService captchaService)
        {
            this.captchaService = captchaService;
            this.requestThrottlingHandler = requestThrottlingHandler;
        }

        public async Task<RefreshLogInCaptchaResponse> HandleAsync(RefreshLogInCaptchaQuery query)
        {
            // Null, empty or whitespace ids are answered as unlocked without touching the
            // throttling handler.
            if (string.IsNullOrWhiteSpace(query.LockId))
                return new RefreshLogInCaptchaResponse
                {
                    CaptchaUri = string.Empty,
                    Locked = false
                };

            // An id that is not locked gets no captcha, so this handler never creates a lock.
            if (!requestThrottlingHandler.IsLocked(query.LockId))
                return new RefreshLogInCaptchaResponse
                {
                    CaptchaUri = string.Empty,
                    Locked = false
                };

            var captcha = await captchaService.GetCaptchaUriAsync(ThrottlingPurposes.PrimaryLogin);

            if (captcha.Success)
            {
                // If the captcha fetch or the lock update fails, control falls through to the
                // final unlocked reply with an empty URI.
                var success = requestThrottlingHandler.UpdateLock(query.LockId, captcha.CaptchaString);

                if (success)
                {
                    return new RefreshLogInCaptchaResponse
                    {
                        CaptchaUri = captcha.CaptchaUri,
                        Locked = true
                    };
                }
            }

            return new RefreshLogInCaptchaResponse
            {
                CaptchaUri = string.Empty,
                Locked = false
            };
        }
    }
}
