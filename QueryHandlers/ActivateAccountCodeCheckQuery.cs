/*
 * Carries an account-activation code to be checked, and shapes the reply, whose numeric status
 * follows the validity flag.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class ActivateAccountCodeCheckQuery : IQuery<ActivateAccountCodeCheckQueryResponse>
    {
        public string ActivateAccountCode { get; set; }
    }
    public class ActivateAccountCodeCheckQueryResponse
    {
        public string RecoverAccountCode { get; set; }
        public bool CodeValid { get; set; }
        public int StatusCode
        {
            get
            {
                // This value is derived, not stored: it is 0 when CodeValid is true and 1
                // otherwise.
                return CodeValid ? 0 : 1;
            }
        }
        public bool PhoneNumberRequire { get; set; }
        public string CurrentPhoneNumber { get; set; }
        public string CurrentCountryCode { get; set; }
    }
}
