/*
 * Requests a captcha for the throttling purpose named in Purpose.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetCaptchaQuery : IQuery<GetCaptchaResponse>
    {
        public ThrottlingPurposes Purpose { get; set; }
    }
}
