/*
 * Carries an account-recovery code to check, and returns it with a validity flag and a derived
 * status.
 */
using Dalsalix.Zalvalor.Infrastructure;

namespace Dalsalix.Zalvalor.Security.QueryHandlers
{
    public class RecoverAccountCodeCheckQuery : IQuery<RecoverAccountCodeCheckQueryResponse>
    {
        public string RecoverAccountCode { get; set; }
    }
    public class RecoverAccountCodeCheckQueryResponse
    {
        public string RecoverAccountCode { get; set; }
        public bool CodeValid { get; set; }
        public int StatusCode
        {
            get
            {
                // This is 0 when CodeValid is true and 1 otherwise.
                return CodeValid ? 0 : 1;
            }
        }
    }
}
