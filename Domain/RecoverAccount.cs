/*
 * Holds an account recovery request: the email to recover and a captcha string, both settable only
 * through Create.
 */
using Dalsalix.AppSuite.DataDefination.Core;

namespace Dalsalix.Zalvalor.Security.Domain
{
    public class RecoverAccount : IEntity
    {

        public string Email { get; private set; }
        public string CaptchaString { get; private set; }

        /// <summary>
        /// Email is lowercased here so later lookups see one form; a null email throws a
        /// NullReferenceException on ToLower.
        /// </summary>
        public static RecoverAccount Create(string email, string captchaString)
        {
            return new RecoverAccount
            {
                Email = email.ToLower(),
                CaptchaString = captchaString
            };
        }
    }
}
