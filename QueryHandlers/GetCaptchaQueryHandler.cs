/*
 * Issues a captcha for a throttling purpose and locks that purpose through the throttling handler.
 * It returns the captcha URI and whether the lock was set.
 */
using System;
using System.Threading.Tasks;
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetCaptchaQueryHandler : IAsyncQueryHandler<GetCaptchaQuery, GetCaptchaResponse>
    {
        private readonly ICaptchaService captchaService;
        private readonly IRequestThrottlingHandler requestThrottlingHandler;

        public GetCaptchaQueryHandler(IRequestThrottlingHandler requestThrottlingHandler, ICaptchaService captchaService)
        {
            this.captchaService = captchaService;
            this.requestThrottlingHandler = requestThrottlingHandler;
        }

        public async Task<GetCaptchaResponse> HandleAsync(GetCaptchaQuery query)
        {
            // PrimaryLogin gets an empty URI here. Among these handlers, a PrimaryLogin captcha
            // comes only from RefreshLogInCaptchaQueryHandler, against an existing lock id.
            if (query.Purpose == ThrottlingPurposes.PrimaryLogin)
                return new GetCaptchaResponse
                {
                    CaptchaUri = string.Empty,
                    Locked = false
                };

            var captcha = await captchaService.GetCaptchaUriAsync(query.Purpose);

            if (captcha.Success)
            {
                // The lock is registered with the captcha string before the URI is returned, so
                // Locked is true only once the lock exists.
                requestThrottlingHandler.Lock(query.Purpose, captcha.CaptchaString);

                return new GetCaptchaResponse
                {
                    CaptchaUri = captcha.CaptchaUri,
                    Locked = true
                };
            }

            // When the captcha service fails, Locked keeps its default of false.
            return new GetCaptchaResponse
            {
                CaptchaUri = string.Empty
            };
        }
    }
}
