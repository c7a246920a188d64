/*
 * The reply to a captcha request: the captcha URI and whether a lock was set.
 */
namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class GetCaptchaResponse
    {
        public bool Locked { get; set; }
        public string CaptchaUri { get; set; }
    }
}
