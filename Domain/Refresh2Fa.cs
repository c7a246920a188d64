/*
 * Carries a request to resend a two-factor code: the token naming the pending two-factor session,
 * plus a captcha string.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class Refresh2Fa : IEntity
    {
        public string TwoFactorAuthToken { get; set; }
        public string CaptchaString { get; set; }

        /// <summary>
        /// Create copies both values as given, without any checks.
        /// </summary>
        public static Refresh2Fa Create(string twoFactorAuthToken, string captchaString)
        {
            return new Refresh2Fa
            {
                TwoFactorAuthToken = twoFactorAuthToken,
                CaptchaString = captchaString
            };
        }
    }
}
