/*
 * The reply to a captcha refresh: the new captcha URI and whether the lock still holds.
 */
namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RefreshLogInCaptchaResponse
    {
        public bool Locked { get; set; }
        public string CaptchaUri { get; set; }
    }
}
